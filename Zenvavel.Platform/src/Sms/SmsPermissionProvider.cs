/*
 * Declares the six SMS permissions, all in the "Sms" group, as key, description and group triples.
 * The keys match the RequiredPermission values used by the SMS admin menu, and a new array is
 * returned on every call.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Sms;

internal sealed class SmsPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        return new[]
        {
            new PermissionDefinition("sms.view", "View SMS history and gateways", "Sms"),
            new PermissionDefinition("sms.send", "Send SMS from the admin panel", "Sms"),
            new PermissionDefinition("sms.templates.manage", "Map SMS templates to gateway template ids", "Sms"),
            new PermissionDefinition("sms.providers.manage", "Add, edit and test SMS gateways", "Sms"),
            new PermissionDefinition("sms.settings.manage", "Manage SMS settings and retention", "Sms"),
            new PermissionDefinition("sms.blocklist.manage", "Manage the SMS opt-out list", "Sms")
        };
    }
}
