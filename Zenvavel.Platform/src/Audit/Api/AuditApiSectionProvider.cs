/*
 * Supplies one API settings section, the system-log policy, creating a new instance on each call.
 */
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Platform.Features.Audit.Api;

internal sealed class AuditApiSectionProvider : IApiSettingsSectionProvider
{
    public IEnumerable<IApiSettingsSection> GetSections() =>
    [
        new SystemLogSettingsApiSection(),
    ];
}
