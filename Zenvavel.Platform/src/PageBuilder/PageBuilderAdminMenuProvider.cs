/*
 * Supplies one top-level admin menu entry with three child links, each gated by the page-builder
 * manage permission. The parent has no Url or permission of its own.
 */
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.PageBuilder;

internal sealed class PageBuilderAdminMenuProvider : IAdminMenuProvider
{
	public IEnumerable<AdminMenuItem> GetMenuItems()
	{
		// Children are listed as blocks, builder surfaces, layouts, but their Order values run 30,
		// 50, 40.
		yield return new AdminMenuItem
		{
			Id = "pages",
			DisplayName = "برگه‌ها",
			Icon = "ri-pages-line",
			Order = 100,
			Children =
			[
				new AdminMenuItem
				{
					Id = "pages.blocks",
					DisplayName = "بلوک‌های آماده",
					Icon = "ri-stack-line",
					Url = "/admin/blocks",
					Order = 30,
					RequiredPermission = "admin.page_builder.manage"
				},
				new AdminMenuItem
				{
					Id = "pages.builder-surfaces",
					DisplayName = "طراحی صفحه‌های ماژول‌ها",
					Icon = "ri-layout-masonry-line",
					Url = "/admin/builder",
					Order = 50,
					RequiredPermission = "admin.page_builder.manage"
				},
				new AdminMenuItem
				{
					Id = "pages.layouts",
					DisplayName = "هدر و فوتر",
					Icon = "ri-layout-top-line",
					Url = "/admin/layouts",
					Order = 40,
					RequiredPermission = "admin.page_builder.manage"
				}
			]
		};
	}
}
