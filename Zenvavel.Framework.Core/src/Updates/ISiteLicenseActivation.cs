namespace Zenvavel.Framework.Core.Updates;

/// <summary>The startup licence check; waiters learn when it has settled.</summary>
public interface ISiteLicenseActivation
{
    bool HasSettled { get; }

    Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
}
