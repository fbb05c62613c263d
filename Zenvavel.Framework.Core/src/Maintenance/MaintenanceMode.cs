namespace Zenvavel.Framework.Core.Maintenance;

/// <summary>What visitors get while the site is held.</summary>
public enum MaintenanceMode
{
    /// <summary>The site is served normally.</summary>
    Off,
    /// <summary>Down for work: visitors get a 503 page with Retry-After.</summary>
    Maintenance,
    /// <summary>Not open yet: visitors get a 200 "coming soon" page.</summary>
    ComingSoon,
}
