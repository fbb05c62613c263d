namespace Zenvavel.Framework.Core.Api;

/// <summary>Whether the API and its documentation are switched on.</summary>
public interface IApiAvailability
{
    ValueTask<bool> IsApiEnabledAsync(CancellationToken cancellationToken = default);

    ValueTask<bool> IsSwaggerEnabledAsync(CancellationToken cancellationToken = default);
}
