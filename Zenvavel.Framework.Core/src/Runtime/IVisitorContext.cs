namespace Zenvavel.Framework.Core.Runtime;

/// <summary>The anonymous visitor of the current request.</summary>
public interface IVisitorContext
{
    /// <summary>The visitor's id, or <see cref="Guid.Empty"/> when there is none.</summary>
    Guid VisitorId { get; }

    bool IsAuthenticated { get; }

    /// <summary>Links the visitor's anonymous data to <paramref name="userId"/> after a sign-in.</summary>
    Task ClaimAsync(Guid userId, CancellationToken cancellationToken = default);
}
