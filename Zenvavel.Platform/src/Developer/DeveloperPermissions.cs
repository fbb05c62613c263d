namespace Zenvavel.Platform.Features.Developer;

/// <summary>Permission keys contributed by the Developer feature folder.</summary>
/// <remarks>One gate governs the local Developer Center and outbound PPM pairing. Package contents receive no implied grant.</remarks>
public static class DeveloperPermissions
{
    /// <summary>Permission category for Developer.</summary>
    public const string Category = "توسعه‌دهندگان";

    /// <summary>Grants administrative access to the Developer aggregate.</summary>
    public const string Manage = "admin.developer.manage";
}
