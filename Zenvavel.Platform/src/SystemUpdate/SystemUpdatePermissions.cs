namespace Zenvavel.Platform.Features.SystemUpdate;

/// <summary>Permission keys contributed by the systemupdate feature folder.</summary>
public static class SystemUpdatePermissions
{
    /// <summary>Category for update administration.</summary>
    public const string Category = "System";

    /// <summary>Watching, downloading and triggering application replacement.</summary>
    public const string Manage = "admin.system.update";
}
