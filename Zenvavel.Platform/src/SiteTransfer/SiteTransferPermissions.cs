namespace Zenvavel.Platform.Features.SiteTransfer;

/// <summary>Permission keys contributed by the site transfer feature folder.</summary>
public static class SiteTransferPermissions
{
    /// <summary>Category for site transfer administration.</summary>
    public const string Category = "System";

    /// <summary>Transfer history viewing.</summary>
    public const string View = "admin.transfers.view";

    /// <summary>Transferring a site to a connected server.</summary>
    public const string Send = "admin.transfers.send";

    /// <summary>Receiving a site from a connected server.</summary>
    public const string Receive = "admin.transfers.receive";
}
