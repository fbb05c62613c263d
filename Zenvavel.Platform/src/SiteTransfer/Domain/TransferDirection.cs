namespace Zenvavel.Platform.Features.SiteTransfer.Domain;

/// <summary>Which end of a transfer this installation sits on.</summary>
/// <remarks>
/// The same operation describes both ends, so the ledger records its own side rather than
/// inferring it from context that may not exist when a record is restored whole.
/// </remarks>
public enum TransferDirection
{
    /// <summary>This installation shipped its site to the other.</summary>
    Send = 0,

    /// <summary>This installation accepted a site from the other.</summary>
    Receive = 1,
}
