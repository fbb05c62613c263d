using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms.Models;

/// <summary>Everything the SMS history page needs in one model.</summary>
public sealed record SmsHistoryListModel
{
    public required SmsHistoryQuery Query { get; init; }

    public required IReadOnlyList<SmsHistoryListItem> Items { get; init; }

    /// <summary>
    /// One-based page number here; the model itself does not clamp it against TotalPages.
    /// </summary>
    public required int Page { get; init; }

    public required int TotalPages { get; init; }

    /// <summary>
    /// Rows matching the query across all pages, while Items holds only the current page.
    /// </summary>
    public required int TotalCount { get; init; }

    /// <summary>Counts keyed by (int)SmsMessageStatus — drives the status cards.</summary>
    public required IReadOnlyDictionary<int, int> Counts { get; init; }

    /// <summary>Enabled gateways, for the filter dropdown.</summary>
    public required IReadOnlyList<SmsGatewayOption> Gateways { get; init; }

    /// <summary>Available templates, for the filter dropdown.</summary>
    public required IReadOnlyList<SmsTemplateDescriptor> Templates { get; init; }

    /// <summary>Gateway id → display name.</summary>
    public required IReadOnlyDictionary<Guid, string> GatewayNames { get; init; }

    /// <summary>
    /// Only a flag for the view, set by whoever builds the model; nothing here enforces it.
    /// </summary>
    public bool CanSend { get; init; }

    /// <summary>Count for one status, 0 when the status has no rows yet.</summary>
    public int CountFor(SmsMessageStatus status)
        => Counts.GetValueOrDefault((int)status);
}
