namespace Zenvavel.Framework.Core.Runtime;

/// <summary>A visitor became a known user.</summary>
public sealed record VisitorClaim(Guid VisitorId, Guid UserId);

/// <summary>Moves what a visitor did anonymously to the user who claimed the visit.</summary>
public interface IVisitorClaimHandler
{
    Task OnClaimedAsync(VisitorClaim claim, CancellationToken cancellationToken = default);
}
