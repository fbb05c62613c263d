using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Hosting;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Settings.Services;

/// <summary>
/// سیاست نشانی کانونی را از تنظیمات سایت می‌خواند؛ Framework.Web به
/// تنظیمات پلتفرم وابسته نمی‌شود.
/// </summary>
internal sealed class CanonicalHostPolicyProvider(ISettingsService settings)
    : ICanonicalHostPolicyProvider
{
    /// <summary>
    /// The preference is read from the settings on each request, so a change applies to the next
    /// call.
    /// </summary>
    public async ValueTask<WwwPreference> GetPreferenceAsync(
        CancellationToken cancellationToken = default)
    {
        SiteSettings site = await settings.GetAsync<SiteSettings>(cancellationToken)
            .ConfigureAwait(false);
        // When the field was never set, this is the enum's default value.
        return site.WwwPreference;
    }
}
