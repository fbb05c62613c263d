namespace Zenvavel.Framework.Core.Features;

/// <summary>Tells whether a named feature is switched on.</summary>
public interface IFeatureManager
{
    ValueTask<bool> IsEnabledAsync(string feature, CancellationToken cancellationToken = default);
}
