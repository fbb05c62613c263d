using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Maintenance;

/// <summary>What the maintenance or coming-soon page shows.</summary>
public sealed record MaintenancePageModel
{
    public MaintenanceMode Mode { get; init; }

    public int StatusCode { get; init; }

    public required string Title { get; init; }

    public required string Headline { get; init; }

    public string? MessageHtml { get; init; }

    public string? SiteName { get; init; }

    public string? LogoUrl { get; init; }

    public string? BackgroundImageUrl { get; init; }

    /// <summary>Set when a countdown is shown.</summary>
    public DateTime? EndsAtUtc { get; init; }

    public string? ContactEmail { get; init; }

    public string? ContactPhone { get; init; }

    public IReadOnlyList<MaintenanceLink> Links { get; init; } = [];

    public string? CustomCss { get; init; }

    public string? FooterNote { get; init; }

    /// <summary>Seconds after which the page reloads itself; 0 never.</summary>
    public int RefreshSeconds { get; init; }

    /// <summary>Shown to an administrator as a preview rather than to a held visitor.</summary>
    public bool IsPreview { get; init; }

    public bool IsMaintenance => Mode == MaintenanceMode.Maintenance;

    /// <summary>Search engines must not index the page: a preview, or a site down for maintenance.</summary>
    public bool NoIndex => IsPreview || IsMaintenance;
}
