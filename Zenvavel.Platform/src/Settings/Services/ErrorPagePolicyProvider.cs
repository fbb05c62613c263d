using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Errors;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Settings.Services;

/// <summary>
/// سیاست صفحهٔ خطای عمومی را از تنظیمات می‌خواند و به‌صورت DTO
/// تحویل می‌دهد؛ Framework.Web به تنظیمات پلتفرم وابسته نمی‌شود.
/// </summary>
internal sealed class ErrorPagePolicyProvider(ISettingsService settings)
    : IErrorPagePolicyProvider
{
    /// <summary>
    /// The stored settings are copied field by field into a DTO, so a field added to ErrorSettings
    /// reaches the error pages only after it is also added to ErrorPagePolicy and copied here.
    /// </summary>
    public async ValueTask<ErrorPagePolicy> GetPolicyAsync(
        CancellationToken cancellationToken = default)
    {
        ErrorSettings stored = await settings.GetAsync<ErrorSettings>(
            cancellationToken).ConfigureAwait(false);

        return new ErrorPagePolicy
        {
            DetailVisibility = stored.DetailVisibility,
            NotFoundTitle = stored.NotFoundTitle,
            NotFoundMessage = stored.NotFoundMessage,
            ShowSearchOnNotFound = stored.ShowSearchOnNotFound,
            SupportUrl = stored.SupportUrl,
            SupportMessage = stored.SupportMessage,
            LogClientErrors = stored.LogClientErrors,
        };
    }
}
