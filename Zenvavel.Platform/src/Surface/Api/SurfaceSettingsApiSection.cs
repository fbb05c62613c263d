/*
 * Exposes SurfaceSettings as the "surface" settings API section, with read and write both
 * requiring "admin.surface.manage", the same permission as SurfaceApiController. The provider
 * yields one new section instance each time it is enumerated.
 */
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Platform.Features.Surface.Api;

/// <summary>سطح سرویس‌دهی سایت (cross-cutting).</summary>
internal sealed class SurfaceSettingsApiSection : SettingsApiSection<SurfaceSettings>
{
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key = "surface",
        Title = "سطح سرویس‌دهی",
        Description = "این استقرار کدام سطح‌ها را سرویس می‌دهد: سایت عمومی، پنل‌ها، یا فقط API.",
        ReadPermission = "admin.surface.manage",
        WritePermission = "admin.surface.manage",
        Order = 20
    };
}

internal sealed class SurfaceApiSectionProvider : IApiSettingsSectionProvider
{
    public IEnumerable<IApiSettingsSection> GetSections()
    {
        yield return new SurfaceSettingsApiSection();
    }
}
