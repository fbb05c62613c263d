namespace Zenvavel.Platform.Features.Sms.Models;

/// <summary>Gateway summary used by the SMS hub and setup dashboard.</summary>
public sealed record SmsGatewayCredit(
    Guid Id,
    string Name,
    string ProviderTitle,
    bool IsEnabled,
    bool IsDefault,
    decimal? Credit,
    DateTimeOffset? CheckedOnUtc,
    bool SupportsCredit,
    bool IsInstalled);

/// <summary>Advisory warning shown in the SMS setup dashboard.</summary>
public sealed record SmsSetupWarning(
    string Severity,
    string Message,
    string? ActionUrl,
    string? ActionLabel);

/// <summary>Complete read model for the SMS setup dashboard.</summary>
public sealed record SmsDashboardModel
{
    /// <summary>Message and template coverage counters.</summary>
    public required SmsDashboardStats Stats { get; init; }

    /// <summary>Configured and discovered gateway rows.</summary>
    public IReadOnlyList<SmsGatewayCredit> Gateways { get; set; } = [];

    /// <summary>Recent outbound SMS rows for the global hub.</summary>
    public required IReadOnlyList<SmsHistoryListItem> Recent { get; init; }

    /// <summary>Gateway id → display name map for recent row labels.</summary>
    public required IReadOnlyDictionary<Guid, string> GatewayNames { get; init; }

    /// <summary>Advisory setup warnings.</summary>
    public IReadOnlyList<SmsSetupWarning> Warnings { get; set; } = [];

    /// <summary>Entity templates declared by loaded modules.</summary>
    public required int DeclaredTemplateCount { get; init; }

    /// <summary>Declared entity templates with a default message.</summary>
    public required int MappedTemplateCount { get; init; }

    /// <summary>Whether a test SMS can be sent from the dashboard.</summary>
    public bool CanSend { get; init; }
}
