using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Hosting;

/// <summary>Whether the site's canonical address carries <c>www.</c>.</summary>
public interface ICanonicalHostPolicyProvider
{
    ValueTask<WwwPreference> GetPreferenceAsync(CancellationToken cancellationToken = default);
}
