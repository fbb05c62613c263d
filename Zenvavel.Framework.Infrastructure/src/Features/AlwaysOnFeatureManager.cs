using Zenvavel.Framework.Core.Features;

namespace Zenvavel.Framework.Infrastructure.Features;

/// <summary>Fail-open default that reports every feature as enabled.</summary>
internal sealed class AlwaysOnFeatureManager : IFeatureManager
{
    /// <summary>
    /// The feature name and token are ignored, so no feature can be turned off through this
    /// implementation.
    /// </summary>
    public ValueTask<bool> IsEnabledAsync(string feature, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(true);
}
