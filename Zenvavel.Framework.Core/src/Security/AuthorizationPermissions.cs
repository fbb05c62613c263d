namespace Zenvavel.Framework.Core.Security;

/// <summary>How a permission granted straight to a user is carried as a claim.</summary>
public static class AuthorizationPermissions
{
    /// <summary>The claim type whose value is a permission's system name.</summary>
    public const string ClaimType = "permission";
}
