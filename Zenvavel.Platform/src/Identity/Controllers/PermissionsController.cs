/*
 * Lists the permission catalog grouped by category, for a read-only admin page.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Identity.Controllers;

[Area("Admin")]
[Route("admin/permissions")]
[Guide("admin.permissions.index")]
public sealed class PermissionsController : Controller
{
    private readonly IPermissionCatalog catalog;

    public PermissionsController(IPermissionCatalog catalog)
    {
        this.catalog = catalog;
    }

    [HttpGet("")]
    [RequirePermission("identity.permissions.view")]
    public IActionResult Index()
    {
        return View(catalog.ByCategory());
    }
}
