/*
 * Renders the /mobile view for users holding admin.mobile.connect, the same permission the admin
 * page uses to list connectable users.
 */
using Microsoft.AspNetCore.Mvc;

using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.MobileAccess.Controllers;

[Area("Mobile")]
[Route("mobile")]
[RequirePermission("admin.mobile.connect")]
public sealed class MobilePanelController : Controller
{
    [HttpGet("")]
    public IActionResult Index() => View();
}
