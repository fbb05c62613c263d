using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Framework.Web.Api;

/// <summary>
/// Default <see cref="IApiTokenPolicy"/>: the fixed lifetime carried by <see cref="ApiJwtOptions"/>.
/// A host with more to say overrides this registration.
/// </summary>
public sealed class DefaultApiTokenPolicy : IApiTokenPolicy
{
    private readonly IOptions<ApiJwtOptions> _options;

    public DefaultApiTokenPolicy(IOptions<ApiJwtOptions> options) => _options = options;

    /// <summary>
    /// Re-read on each call through IOptions, so the minutes value comes from the options instance
    /// current at that point.
    /// </summary>
    public ValueTask<TimeSpan> GetAccessTokenLifetimeAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(TimeSpan.FromMinutes(_options.Value.AccessTokenMinutes));
}
