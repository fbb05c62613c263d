/*
 * Reads the stored surface settings through the settings service on every call and turns them into
 * a runtime policy, where a mode outside the enum falls back to Both.
 */
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Surface;

namespace Zenvavel.Platform.Features.Surface.Services;

/// <summary>تأمین‌کنندهٔ سیاست سطح سرویس‌دهی از تنظیمات پلتفرم (AD-21).</summary>
internal sealed class SiteSurfacePolicyProvider(ISettingsService settings) : ISiteSurfacePolicyProvider
{
    public async ValueTask<SiteSurfacePolicy> GetPolicyAsync(CancellationToken cancellationToken = default)
    {
        var current = await settings.GetAsync<SurfaceSettings>(cancellationToken).ConfigureAwait(false);
        return current.ToPolicy();
    }
}
