/*
 * Supplies a fixed catalog of font families to the typography framework. Each entry gives a key, a
 * display name, a CSS font stack whose later names act as fallbacks, a script, an ordering value,
 * and optionally a license note and font files served from static paths. Entries without Faces
 * ship no files and depend on fonts installed on the viewer's device, falling back along the
 * stack. The catalog is rebuilt as a new collection on every call.
 */
using System.Collections.Generic;
using Zenvavel.Framework.Core.Typography;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// Registered through IFontFamilyProvider, so its entries sit alongside those of any other
/// provider.
/// </summary>
public sealed class CoreFontProvider : IFontFamilyProvider
{
    /// <summary>
    /// Static web asset path for the files of the first family, kept separate from the shared fonts
    /// folder.
    /// </summary>
    private const string VazirmatnPath = "/_content/Platform/velzon/fonts/vazirmatn";
    /// <summary>
    /// Base path for the other bundled families, each of which uses its own subfolder.
    /// </summary>
    private const string FontsPath = "/_content/Platform/fonts";

    /// <summary>
    /// A face pairs a file URL with a weight string. A single value such as "400" describes one
    /// static file. A range such as "100 1000" describes a variable font file that covers every
    /// weight in between. Order values leave gaps (10, 20, 30, then 50, 51, 60, 70, 71), so new
    /// entries can be placed between existing ones without renumbering.
    /// </summary>
    public IEnumerable<FontFamilyDescriptor> GetFonts() =>
    [
        new()
        {
            // Five static weights from 300 to 700, each in its own woff2 file.
            Key = "vazirmatn", DisplayName = "وزیرمتن",
            CssStack = "\"Vazirmatn\",Tahoma,sans-serif", Script = FontScript.Persian, Order = 10,
            License = "SIL Open Font License 1.1 — https://github.com/rastikerdar/vazirmatn",
            Faces =
            [
                new($"{VazirmatnPath}/vazirmatn-300.woff2", "300"),
                new($"{VazirmatnPath}/vazirmatn-400.woff2", "400"),
                new($"{VazirmatnPath}/vazirmatn-500.woff2", "500"),
                new($"{VazirmatnPath}/vazirmatn-600.woff2", "600"),
                new($"{VazirmatnPath}/vazirmatn-700.woff2", "700"),
            ]
        },
        new()
        {
            Key = "iranyekanx", DisplayName = "ایران‌یکان ایکس",
            CssStack = "\"IRANYekanX VF\",\"IRANYekan\",\"Vazirmatn\",Tahoma,sans-serif",
            Script = FontScript.Persian, Order = 20,
            License = "Fontiran — وب‌فونت عمومی؛ برای مصرف تجاری شرایط ناشر را ببینید (fontiran.com)",
            Faces =
            [
                new($"{FontsPath}/iranyekanx/IRANYekanXVF.woff2", "100 1000"),
                new($"{FontsPath}/iranyekanx/IRANYekanXVF.woff", "100 1000"),
            ]
        },
        new()
        {
            Key = "yekanbakh", DisplayName = "یکان بخ",
            CssStack = "\"Yekan Bakh\",\"IRANYekanX VF\",\"Vazirmatn\",Tahoma,sans-serif",
            Script = FontScript.Persian, Order = 30,
            License = "بازتوزیع تحت MIT در persian-fonts-cdn؛ تأیید مستقل شرایط طراح نیست — noonfont.com/fonts/yekan-bakh",
            Faces =
            [
                new($"{FontsPath}/yekan-bakh/YekanBakhFaNum-Thin.woff2", "100"),
                new($"{FontsPath}/yekan-bakh/YekanBakhFaNum-Light.woff2", "300"),
                new($"{FontsPath}/yekan-bakh/YekanBakhFaNum-Regular.woff2", "400"),
                new($"{FontsPath}/yekan-bakh/YekanBakhFaNum-SemiBold.woff2", "600"),
                new($"{FontsPath}/yekan-bakh/YekanBakhFaNum-Bold.woff2", "700"),
                new($"{FontsPath}/yekan-bakh/YekanBakhFaNum-ExtraBold.woff2", "800"),
                new($"{FontsPath}/yekan-bakh/YekanBakhFaNum-Black.woff2", "900"),
                new($"{FontsPath}/yekan-bakh/YekanBakhFaNum-ExtraBlack.woff2", "950"),
            ]
        },
        new()
        {
            Key = "iransans", DisplayName = "ایران‌سنس (فونت سیستمی)",
            CssStack = "\"IRANSans\",\"Vazirmatn\",Tahoma,sans-serif", Script = FontScript.Persian, Order = 50,
            License = "بدون فایل — اگر روی دستگاه بیننده نصب نباشد، به وزیرمتن می‌افتد"
        },
        new()
        {
            Key = "iranyekan", DisplayName = "ایران‌یکان (فونت سیستمی)",
            CssStack = "\"IRANYekanX FaNum\",\"IRANYekan\",\"Vazirmatn\",Tahoma,sans-serif",
            Script = FontScript.Persian, Order = 51,
            License = "بدون فایل — نسخهٔ فایل‌دار «ایران‌یکان ایکس» است"
        },
        new() { Key = "tahoma", DisplayName = "تاهوما", CssStack = "Tahoma,sans-serif", Script = FontScript.Persian, Order = 60 },
        new() { Key = "serif", DisplayName = "سریف", CssStack = "Georgia,\"Times New Roman\",serif", Script = FontScript.Latin, Order = 70 },
        new() { Key = "mono", DisplayName = "مونو‌اسپیس", CssStack = "\"Courier New\",monospace", Script = FontScript.Latin, Order = 71 },
    ];
}
