/*
 * Registers SeoSettings as the API settings section "seo", readable and writable with the same
 * content.seo.manage permission that guards SeoSettingsController, plus a mobile-app entry with
 * its own view and manage permissions, menu title, icon and menu order.
 */
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Platform.Features.Seo.Api;

internal sealed class SeoSettingsApiSection : SettingsApiSection<SeoSettings>
{
	public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
	{
		Key = "seo", Title = "سئو",
		Description = "عنوان و توضیح صفحهٔ اصلی، الگوهای عنوان، نقشهٔ سایت، و اینکه موتورهای جست‌وجو چه چیزی را نمایه کنند.",
		ReadPermission = "content.seo.manage",
		WritePermission = "content.seo.manage", Order = 30, Mobile = new()
		{
			ReadPermission = "admin.mobile.settings.seo.view",
			WritePermission = "admin.mobile.settings.seo.manage",
			ReadPermissionTitle = "دیدن تنظیمات سئو در اپ",
			WritePermissionTitle = "تغییر تنظیمات سئو از اپ",
			Icon = "ri-search-eye-line", MenuTitle = "سئو", MenuOrder = 20
		}
	};
}

internal sealed class SeoApiSectionProvider : IApiSettingsSectionProvider
{
	/// <summary>
	/// Exposes exactly one section, and a new instance is created on every call.
	/// </summary>
	public IEnumerable<IApiSettingsSection> GetSections() => [new SeoSettingsApiSection()];
}
