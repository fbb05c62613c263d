namespace Zenvavel.Platform.Features.Audit;

/// <summary>Permission keys contributed by the audit feature folder.</summary>
public static class AuditPermissions
{
    /// <summary>Permission category for audit review and log utilities.</summary>
    public const string Category = "Audit";

    /// <summary>IP audit report access.</summary>
    public const string View = "admin.audit.view";

    /// <summary>System log entry viewing.</summary>
    public const string ViewLogs = "admin.logs.view";

    /// <summary>System log entry deletion.</summary>
    public const string ManageLogs = "admin.logs.manage";

    // Mobile-app grants for the same reports and logs.
    public const string MobileView = "admin.mobile.reports.view";
    /// <summary>
    /// These keys are distinct from ViewLogs and ManageLogs, so the app grant can be given or
    /// withheld without touching the panel grant.
    /// </summary>
    public const string MobileViewLogs = "admin.mobile.logs.view";
    public const string MobileManageLogs = "admin.mobile.logs.manage";
}
