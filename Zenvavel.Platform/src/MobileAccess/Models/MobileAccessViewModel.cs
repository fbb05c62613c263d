using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Platform.Features.MobileAccess.Domain;

namespace Zenvavel.Platform.Features.MobileAccess.Models;

/// <summary>
/// Page state for pairing phones and listing devices; the lists default to empty so the view never
/// has to check for null.
/// </summary>
public sealed class MobileAccessViewModel
{
    public MobileAccessSettings Settings { get; set; } = new();

    /// <summary>Users this administrator is allowed to pair a phone to.</summary>
    public IReadOnlyList<UserDirectoryEntry> ConnectableUsers { get; init; } = [];

    public IReadOnlyList<MobilePairingCode> PendingCodes { get; init; } = [];

    public IReadOnlyList<MobileDevice> Devices { get; init; } = [];

    /// <summary>
    /// The accounts behind the codes and devices on the page, keyed by user id, so the
    /// which-user column needs no directory lookup per row.
    /// </summary>
    public IReadOnlyDictionary<Guid, UserDirectoryEntry> Accounts { get; init; } = new Dictionary<Guid, UserDirectoryEntry>();

    /// <summary>
    /// A code or device whose user is no longer in Accounts shows a dash instead of failing.
    /// </summary>
    public string DisplayNameFor(Guid userId)
        => Accounts.TryGetValue(userId, out var account) ? account.DisplayName : "—";

    /// <summary>The connect string minted by the most recent POST. Null on a plain GET.</summary>
    public string? IssuedConnectString { get; init; }

    public string? IssuedConnectQrDataUri { get; init; }

    public DateTimeOffset? IssuedExpiresOnUtc { get; init; }

    /// <summary>Origin part of the link the phone will connect to, e.g. https://shop.example.com.</summary>
    public string SiteOrigin { get; init; } = string.Empty;

    /// <summary>
    /// Whether the current session was finished with two factors, which is what the
    /// per-site switch insists on before a pairing may be minted.
    /// </summary>
    public bool CurrentSessionIsMultiFactor { get; init; }

    /// <summary>What this administrator may actually mint right now.</summary>
    public bool CanIssue => Settings.Enabled
                                && ConnectableUsers.Count > 0
                                && (!Settings.RequireTwoFactorForPairing || CurrentSessionIsMultiFactor);

    /// <summary>The builds this server can hand to a phone, for the download panel.</summary>
    public IReadOnlyList<MobileAppDownload> AppDownloads { get; init; } = [];
}
