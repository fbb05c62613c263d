namespace Zenvavel.Platform.Features.Identity;

/// <summary>Permission keys contributed by the identity feature folder.</summary>
public static class IdentityPermissions
{
    /// <summary>Categories for identity administration.</summary>
    public const string Category = "Identity";

    /// <summary>User list viewing.</summary>
    public const string UsersView = "identity.users.view";

    /// <summary>User mutation.</summary>
    public const string UsersManage = "identity.users.manage";

    /// <summary>Remote TOTP disabling for a user without personal proof.</summary>
    public const string UsersTwoFactorReset = "identity.users.two_factor.reset";

    /// <summary>Role viewing.</summary>
    public const string RolesView = "identity.roles.view";

    /// <summary>Role mutation.</summary>
    public const string RolesManage = "identity.roles.manage";

    /// <summary>Role permission matrix viewing.</summary>
    public const string PermissionsView = "identity.permissions.view";

    /// <summary>Registration and session ownership, including CAPTCHA and 2FA policy.</summary>
    public const string AuthenticationManage = "identity.authentication.manage";

    /// <summary>Self-service name, email and phone editing under the user panel.</summary>
    public const string OwnProfileManage = "my.profile.manage";
}
