namespace Zenvavel.Framework.Core.Api;

/// <summary>How long a new access token lives.</summary>
public interface IApiTokenPolicy
{
    ValueTask<TimeSpan> GetAccessTokenLifetimeAsync(CancellationToken cancellationToken = default);
}
