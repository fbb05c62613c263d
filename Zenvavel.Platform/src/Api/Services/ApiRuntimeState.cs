using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Api.Services;

/// <summary>
/// Implements the request-serving API contracts over persisted settings.
///
/// Scoped because <see cref="ISettingsService"/> is scoped; every call reads the
/// current settings, so an administrative change is honoured on the next request.
/// </summary>
public sealed class ApiRuntimeState : IApiAvailability, IApiTokenPolicy, IApiSecurityPolicySource
{
    private readonly ISettingsService _settings;

    public ApiRuntimeState(ISettingsService settings)
    {
        _settings = settings;
    }

    /// <inheritdoc />
    public async ValueTask<ApiSecurityPolicy> GetPolicyAsync(CancellationToken cancellationToken = default)
    {
        // Read on every call rather than cached, so a saved policy is seen by the next request in
        // this scope.
        var security = await _settings.GetAsync<ApiSecuritySettings>(cancellationToken);

        return security.ToPolicy();
    }

    /// <inheritdoc />
    public async ValueTask<bool> IsApiEnabledAsync(CancellationToken cancellationToken = default)
    {
        var service = await _settings.GetAsync<ApiSettings>(cancellationToken);

        return service.Enabled;
    }

    /// <inheritdoc />
    public async ValueTask<bool> IsSwaggerEnabledAsync(CancellationToken cancellationToken = default)
    {
        var service = await _settings.GetAsync<ApiSettings>(cancellationToken);

        // Documentation follows the service switch: it is reported off whenever the API itself is
        // off, whatever SwaggerEnabled holds.
        return service.Enabled && service.SwaggerEnabled;
    }

    /// <inheritdoc />
    public async ValueTask<TimeSpan> GetAccessTokenLifetimeAsync(CancellationToken cancellationToken = default)
    {
        var service = await _settings.GetAsync<ApiSettings>(cancellationToken);

        // Minutes taken as stored, so 60 gives a one-hour lifetime; no bound is applied here.
        return TimeSpan.FromMinutes(service.AccessTokenLifetimeMinutes);
    }
}
