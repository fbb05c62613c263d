/*
 * Supplies the settings API with a single section, email, and creates a new instance on each
 * enumeration.
 */
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Platform.Features.Notifications.Api;

internal sealed class NotificationsApiSectionProvider : IApiSettingsSectionProvider
{
    public IEnumerable<IApiSettingsSection> GetSections()
    {
        yield return new EmailSettingsApiSection();
    }
}
