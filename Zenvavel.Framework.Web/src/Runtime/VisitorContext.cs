/*
 * Exposes the visitor id that VisitorCookieMiddleware stored in the request's Items and, on login,
 * passes a visitor-to-user claim to every registered IVisitorClaimHandler in turn.
 */
using Microsoft.Extensions.Logging;

using Zenvavel.Framework.Core.Runtime;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>Reads the middleware-resolved visitor id and fans login claims out to the registered handlers.</summary>
internal sealed class VisitorContext : IVisitorContext
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IEnumerable<IVisitorClaimHandler> _claimHandlers;
    private readonly ILogger<VisitorContext> _logger;

    public VisitorContext(
        IHttpContextAccessor httpContextAccessor,
        IEnumerable<IVisitorClaimHandler> claimHandlers,
        ILogger<VisitorContext> logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _claimHandlers = claimHandlers;
        _logger = logger;
    }

    /// <summary>
    /// Guid.Empty stands for no visitor: there is no current HttpContext, the middleware did not
    /// run, or the entry is not a Guid.
    /// </summary>
    public Guid VisitorId =>
        _httpContextAccessor.HttpContext?.Items.TryGetValue(VisitorCookie.ItemsKey, out var value) == true && value is Guid visitorId
            ? visitorId
            : Guid.Empty;

    public bool IsAuthenticated => _httpContextAccessor.HttpContext?.User.Identity?.IsAuthenticated ?? false;

    public async Task ClaimAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var visitorId = VisitorId;
        // An empty id on either side means there is nothing to link, so no handler is called.
        if (visitorId == Guid.Empty || userId == Guid.Empty) return;

        var claim = new VisitorClaim(visitorId, userId);
        foreach (var handler in _claimHandlers)
        {
            // A failing handler is logged and the loop moves on, so later handlers still run;
            // cancellation is not caught and ends the whole call.
            try
            {
                await handler.OnClaimedAsync(claim, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Visitor claim handler {Handler} failed for visitor {VisitorId} and user {UserId}.", handler.GetType().FullName, visitorId, userId);
            }
        }
    }
}
