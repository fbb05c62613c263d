/*
 * Supplies the two API settings sections, creating fresh section instances on every call to
 * GetSections.
 */
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Platform.Features.Api.Api;

internal sealed class ApiSettingsSectionProvider : IApiSettingsSectionProvider
{
    public IEnumerable<IApiSettingsSection> GetSections()
    {
        return
        [
            new ApiSettingsApiSection(),
            new ApiSecuritySettingsApiSection()
        ];
    }
}
