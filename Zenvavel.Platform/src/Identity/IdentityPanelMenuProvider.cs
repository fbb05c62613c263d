/*
 * Adds one entry to the "my" user panel's menu: a link to /my/profile at Order 10, gated by
 * my.profile.manage and rebuilt on each enumeration.
 */
using System.Collections.Generic;
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.Identity;

internal sealed class IdentityPanelMenuProvider : IPanelMenuProvider
{
    public IEnumerable<PanelMenuItem> GetMenuItems()
    {
        yield return new PanelMenuItem
        {
            Id = "my.profile",
            PanelId = "my",
            DisplayName = "پروفایل من",
            Icon = "bi-person-vcard",
            Url = "/my/profile",
            Order = 10,
            RequiredPermission = "my.profile.manage",
        };
    }
}
