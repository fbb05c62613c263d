namespace Zenvavel.Framework.Core.Updates;

/// <summary>Tells the update service a public host serves an uninstalled or unregistered copy.</summary>
public sealed record SiteSightingReport(
    string? ProductCode,
    string Host,
    string? Url,
    string Fingerprint,
    string ServerInfo,
    string Version,
    string State);
