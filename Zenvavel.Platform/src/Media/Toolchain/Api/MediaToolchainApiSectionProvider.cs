/*
 * Supplies the settings API with a single section, a new MediaToolchainSettingsApiSection on each
 * call.
 */
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Platform.Features.Media.Toolchain.Api;

internal sealed class MediaToolchainApiSectionProvider : IApiSettingsSectionProvider
{
    public IEnumerable<IApiSettingsSection> GetSections() =>
        [new MediaToolchainSettingsApiSection()];
}
