using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Core.Updates;

/// <summary>A verified licence grant the update service signed for one package on this site.</summary>
public sealed record ExtensionGrant(
    ExtensionKind Kind,
    string PackageId,
    string? Source,
    int Serial,
    DateTime? ExpiresAtUtc,
    DateTime? UpdatesUntilUtc,
    DateTime IssuedAtUtc)
{
    /// <summary>A grant not renewed by the service within this span is stale.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    /// <summary>Issued no later than six hours ahead, renewed within <see cref="MaxAge"/>, and not expired.</summary>
    public bool IsUsable(DateTime utcNow) =>
        IssuedAtUtc <= utcNow.AddHours(6)
        && utcNow - IssuedAtUtc <= MaxAge
        && (ExpiresAtUtc is not { } expires || expires > utcNow);
}
