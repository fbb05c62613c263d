using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Models;

/// <summary>The blocklist page's model — the filtered list, no paging.</summary>
public sealed record SmsBlocklistModel
{
    /// <summary>
    /// Null when no search was entered.
    /// </summary>
    public string? Search { get; init; }

    /// <summary>
    /// The filtered count, so it equals Entries.Count, since this page has no paging.
    /// </summary>
    public required int Total { get; init; }

    public required IReadOnlyList<SmsBlockedNumber> Entries { get; init; }
}
