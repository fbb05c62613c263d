/*
 * Shapes the data for the site transfer page. It holds segment choices that may carry a reason
 * they are unavailable, session rows with a computed progress percentage, and a page model that
 * bundles grants, sessions, segments and a code shown once after issuing.
 */
using Zenvavel.Platform.Features.SiteTransfer.Domain;

namespace Zenvavel.Platform.Features.SiteTransfer.Models;

/// <summary>A selectable transfer segment, with a reason if the source can't expose it.</summary>
public sealed record TransferSegmentOption
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string Icon { get; init; } = "bi-hdd";
    public string Description { get; init; } = string.Empty;
    public bool Recommended { get; init; }

    /// <summary>Non-null when the source can't serve this segment.</summary>
    public string? BlockedReason { get; init; }
}

public sealed record SessionListItem
{
    public required Guid Id { get; init; }
    public TransferDirection Direction { get; init; }
    public TransferStatus Status { get; init; }
    public string? RemoteHost { get; init; }
    public string? FileName { get; init; }
    public long TotalBytes { get; init; }
    public long ReceivedBytes { get; init; }
    public string Segments { get; init; } = string.Empty;
    public string? ErrorMessage { get; init; }
    public Guid? BackupRecordId { get; init; }
    public string? StartedBy { get; init; }
    public DateTimeOffset StartedOnUtc { get; init; }
    public DateTimeOffset? CompletedOnUtc { get; init; }
    /// <summary>
    /// Uses long integer division, so 512 of 2048 bytes gives 51200 / 2048 = 25. The clamp holds
    /// counts above the total at 100, and a zero total returns 0 instead of dividing by zero.
    /// </summary>
    public int Percent => TotalBytes > 0 ? (int)Math.Clamp(ReceivedBytes * 100 / TotalBytes, 0, 100) : 0;
}

public sealed record SiteTransferViewModel
{
    public IReadOnlyList<GrantListItem> Grants { get; init; } = Array.Empty<GrantListItem>();
    /// <summary>
    /// Unlike the other members, this list has a setter, so it can be replaced on an existing
    /// instance.
    /// </summary>
    public IReadOnlyList<SessionListItem> Sessions { get; set; } = Array.Empty<SessionListItem>();
    public IReadOnlyList<TransferSegmentOption> Segments { get; init; } = Array.Empty<TransferSegmentOption>();

    /// <summary>Newly issued code, shown once right after it is generated.</summary>
    public string? IssuedCode { get; init; }
}
