/*
 * Declares the one notifications permission, grouped under Notifications; the admin menu provider
 * gates its email settings entry on this same Manage key.
 */
namespace Zenvavel.Platform.Features.Notifications;

using System.Collections.Generic;
using Zenvavel.Framework.Core.Security;

/// <summary>The notifications module's permissions.</summary>
internal sealed class NotificationsPermissionProvider : IPermissionProvider
{
    public const string Manage = "admin.notifications.manage";

    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new PermissionDefinition(Manage, "Manage email/SMS settings and templates", "Notifications", null),
    ];
}
