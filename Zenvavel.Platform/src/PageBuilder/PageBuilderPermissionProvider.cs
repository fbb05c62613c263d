/*
 * Declares two permissions, page-builder management and raw HTML use, both with the same third
 * argument; the admin menu items require the first.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.PageBuilder;

internal sealed class PageBuilderPermissionProvider : IPermissionProvider
{
	public IEnumerable<PermissionDefinition> GetPermissions()
	{
		yield return new PermissionDefinition("admin.page_builder.manage", "مدیریت صفحه‌ساز", "صفحه‌ساز");
		yield return new PermissionDefinition("admin.page_builder.raw_html", "استفاده از HTML خام", "صفحه‌ساز");
	}
}
