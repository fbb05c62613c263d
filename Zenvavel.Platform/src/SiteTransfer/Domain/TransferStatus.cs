namespace Zenvavel.Platform.Features.SiteTransfer.Domain;

/// <summary>Lifecycle of one transfer ledger entry.</summary>
/// <remarks>
/// Deliberately conservative: an entry that is never finalized simply fails, and a stale
/// staging row is harmless because staging is keyed per source.
/// </remarks>
public enum TransferStatus
{
    /// <summary>Created on this installation and not yet started.</summary>
    Pending = 0,

    /// <summary>Archive contents are streaming across.</summary>
    Running = 1,

    /// <summary>The receiving end has sealed, activated, and confirmed.</summary>
    Completed = 2,

    /// <summary>Rejected, failed, or confirmation never arrived.</summary>
    Failed = 3,

    /// <summary>Reserved for operator cancellation; never produced automatically.</summary>
    Canceled = 4,
}
