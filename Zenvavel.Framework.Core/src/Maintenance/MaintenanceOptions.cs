namespace Zenvavel.Framework.Core.Maintenance;

/// <summary>Platform settings of the maintenance gate.</summary>
public sealed class MaintenanceOptions
{
    /// <summary>Path prefixes that always pass: the admin panel (to switch maintenance off), the mobile API and health probes.</summary>
    public string[] AlwaysAllowedPaths { get; set; } = ["/admin", "/api/mobile", "/health", "/alive"];

    /// <summary>Cookie that remembers a visitor who opened the preview link.</summary>
    public string BypassCookieName { get; set; } = ".Zenvavel.MaintenanceBypass";

    public int BypassCookieDays { get; set; } = 7;

    /// <summary>Refused requests are logged at most once in this many seconds.</summary>
    public int LogThrottleSeconds { get; set; } = 60;
}
