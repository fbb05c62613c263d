namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>The members of the user's own contact profile that may be edited.</summary>
public enum ProfileField
{
    /// <summary>
    /// There are no explicit values. Adding a member in the middle shifts the numbers of those
    /// after it.
    /// </summary>
    FirstName,
    LastName,
    MobileNumber,
    MobileConfirmed,
    Email,
    EmailConfirmed,
}
