namespace Zenvavel.Platform.Features.Audit.Services;

/// <summary>Cache tags used by audit and log services.</summary>
public static class SystemLogCacheTags
{
    /// <summary>Invalidates cached system log dimensions.</summary>
    public const string All = "zenvavel-system-log";
}
