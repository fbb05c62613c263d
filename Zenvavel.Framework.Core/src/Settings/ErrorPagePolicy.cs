namespace Zenvavel.Framework.Core.Settings;

/// <summary>What the error pages show, as the site's error settings define it.</summary>
public sealed class ErrorPagePolicy
{
    public ErrorDetailVisibility DetailVisibility { get; init; } = ErrorDetailVisibility.AdminsOnly;

    public string? NotFoundTitle { get; init; }

    public string? NotFoundMessage { get; init; }

    public bool ShowSearchOnNotFound { get; init; } = true;

    public string? SupportUrl { get; init; }

    public string? SupportMessage { get; init; }

    /// <summary>4xx responses are written to the system log.</summary>
    public bool LogClientErrors { get; init; }
}
