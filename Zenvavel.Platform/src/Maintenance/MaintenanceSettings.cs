/*
 * Holds every maintenance choice as one editable settings document, including the window, the
 * visitor page, the exception lists, the preview link and the last-change record. Field attributes
 * drive validation, grouping and ordering in the editor. ToPolicy turns the document into the
 * framework's MaintenancePolicy. It copies most fields straight across, drops BypassLinkEnabled
 * and both last-change fields, blanks the token when the preview link is off, and normalises the
 * query key.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Maintenance;

/// <summary>
/// Everything the maintenance switch decides, held as one settings document so it edits exactly like
/// the other grouped settings pages. <see cref="ToPolicy"/> hands the framework the policy it consults.
/// </summary>
public sealed class MaintenanceSettings : ISettings
{
    /// <summary>
    /// A fixed key that names this settings document.
    /// </summary>
    public static string SettingsKey => "platform.maintenance";

    /// <summary>
    /// The switch itself, shown as a select in the status group at position 0.
    /// </summary>
    [Display(Name = "وضعیت سایت")]
    [SettingsField(SettingsFieldKind.Select, Group = "وضعیت", Order = 0)]
    public MaintenanceMode Mode { get; set; }

    /// <summary>
    /// A nullable window bound that ToPolicy copies unchanged, including null.
    /// </summary>
    [Display(Name = "شروع بازه")]
    [SettingsField(SettingsFieldKind.DateTime, Group = "وضعیت", Order = 1,
        Help = "خالی یعنی از همان لحظه\u200Cای که روشن می\u200Cشود.")]
    public DateTime? StartsAtUtc { get; set; }

    /// <summary>
    /// ToPolicy copies this bound unchanged as well, and nothing in this class compares it with
    /// StartsAtUtc.
    /// </summary>
    [Display(Name = "پایان بازه")]
    [SettingsField(SettingsFieldKind.DateTime, Group = "وضعیت", Order = 2,
        Help = "خالی یعنی تا وقتی دستی خاموش شود ادامه دارد.")]
    public DateTime? EndsAtUtc { get; set; }

    /// <summary>
    /// The visitor-page fields from here down to FooterNote have length caps that are checked by
    /// data annotations when the document is validated.
    /// </summary>
    [StringLength(120)]
    [Display(Name = "عنوان صفحه")]
    [SettingsField(SettingsFieldKind.Text, Group = "صفحهٔ بازدیدکننده", Order = 10)]
    public string? Title { get; set; }

    [StringLength(200)]
    [Display(Name = "تیتر اصلی")]
    [SettingsField(SettingsFieldKind.Text, Group = "صفحهٔ بازدیدکننده", Order = 11)]
    public string? Headline { get; set; }

    /// <summary>
    /// Stored as HTML of up to 4000 characters and edited with the Html field kind rather than
    /// plain text.
    /// </summary>
    [StringLength(4000)]
    [Display(Name = "متن صفحه")]
    [SettingsField(SettingsFieldKind.Html, Group = "صفحهٔ بازدیدکننده", Order = 12)]
    public string? MessageHtml { get; set; }

    /// <summary>
    /// Image fields hold a URL string of at most 400 characters rather than image data.
    /// </summary>
    [StringLength(400)]
    [Display(Name = "نشان (لوگو)")]
    [SettingsField(SettingsFieldKind.Image, Group = "صفحهٔ بازدیدکننده", Order = 13)]
    public string? LogoUrl { get; set; }

    [StringLength(400)]
    [Display(Name = "تصویر پس\u200Cزمینه")]
    [SettingsField(SettingsFieldKind.Image, Group = "صفحهٔ بازدیدکننده", Order = 14)]
    public string? BackgroundImageUrl { get; set; }

    /// <summary>
    /// A plain flag that is passed to the policy as is.
    /// </summary>
    [Display(Name = "نمایش شمارش معکوس تا پایان")]
    [SettingsField(SettingsFieldKind.Toggle, Group = "صفحهٔ بازدیدکننده", Order = 15)]
    public bool ShowCountdown { get; set; }

    /// <summary>
    /// EmailAddress rejects malformed input with the given message, and StringLength still caps it
    /// at 200 characters.
    /// </summary>
    [StringLength(200)]
    [EmailAddress(ErrorMessage = "نشانی ایمیل معتبر نیست.")]
    [Display(Name = "ایمیل تماس")]
    [SettingsField(SettingsFieldKind.Text, Group = "صفحهٔ بازدیدکننده", Order = 16)]
    public string? ContactEmail { get; set; }

    [StringLength(40)]
    [Display(Name = "شمارهٔ تماس")]
    [SettingsField(SettingsFieldKind.Text, Group = "صفحهٔ بازدیدکننده", Order = 17)]
    public string? ContactPhone { get; set; }

    /// <summary>
    /// Its Order of 21 is the highest in the visitor-page group, above fields 18 to 20 that are
    /// declared after it. It starts as an empty list rather than null.
    /// </summary>
    [Display(Name = "لینک\u200Cهای زیر متن")]
    [SettingsField(SettingsFieldKind.Links, Group = "صفحهٔ بازدیدکننده", Order = 21,
        Help = "ویرایش این فهرست فقط از پنل وب ممکن است.")]
    public List<MaintenanceLink> Links { get; set; } = [];

    /// <summary>
    /// Unlike the other text fields, this one has no StringLength cap.
    /// </summary>
    [Display(Name = "CSS اختصاصی")]
    [SettingsField(SettingsFieldKind.Code, Group = "صفحهٔ بازدیدکننده", Order = 18)]
    public string? CustomCss { get; set; }

    [StringLength(300)]
    [Display(Name = "یادداشت پایین صفحه")]
    [SettingsField(SettingsFieldKind.Text, Group = "صفحهٔ بازدیدکننده", Order = 19)]
    public string? FooterNote { get; set; }

    /// <summary>
    /// Valid values run from 30 seconds to 86400, which is one day. The default of 3600 is one
    /// hour, which lies inside that range.
    /// </summary>
    [Range(30, 86400,
        ErrorMessage = "بازهٔ تلاش دوباره باید بین ۳۰ تا ۸۶۴۰۰ ثانیه باشد.")]
    [Display(Name = "بازهٔ تلاش دوباره (ثانیه)")]
    [SettingsField(SettingsFieldKind.Number, Group = "صفحهٔ بازدیدکننده", Order = 20)]
    public int RetryAfterSeconds { get; set; } = 3600;

    /// <summary>
    /// Each exception list defaults to empty, so a new document exempts no IP, path, user, role or
    /// user agent.
    /// </summary>
    [Display(Name = "نشانی\u200Cهای IP استثنا")]
    [SettingsField(SettingsFieldKind.NameList, Group = "استثناها", Order = 30)]
    public List<string> AllowedIps { get; set; } = [];

    [Display(Name = "مسیرهای استثنا")]
    [SettingsField(SettingsFieldKind.NameList, Group = "استثناها", Order = 31)]
    public List<string> AllowedPaths { get; set; } = [];

    [Display(Name = "کاربران استثنا")]
    [SettingsField(SettingsFieldKind.NameList, Group = "استثناها", Order = 32)]
    public List<string> AllowedUserNames { get; set; } = [];

    [Display(Name = "نقش\u200Cهای استثنا")]
    [SettingsField(SettingsFieldKind.NameList, Group = "استثناها", Order = 33)]
    public List<string> AllowedRoles { get; set; } = [];

    [Display(Name = "پایشگرها (User-Agent)")]
    [SettingsField(SettingsFieldKind.NameList, Group = "استثناها", Order = 34)]
    public List<string> AllowedUserAgents { get; set; } = [];

    /// <summary>
    /// Defaults to true, so holders of the bypass permission get through unless this is turned off.
    /// When it is off, the exception lists and the preview link decide who gets in.
    /// </summary>
    [Display(Name = "دسترسی دارندگان مجوز عبور")]
    [SettingsField(SettingsFieldKind.Toggle, Group = "استثناها", Order = 35,
        Help = "با خاموش\u200Cکردن این گزینه، تنها راه بازگشت به سایت فهرست نشانی\u200Cهای IP بالاست.")]
    public bool AllowBypassPermission { get; set; } = true;

    /// <summary>
    /// The field is read-only and marked Sensitive in the editor. ToPolicy passes this token on
    /// only while BypassLinkEnabled is true, and otherwise sends null.
    /// </summary>
    [Display(Name = "کلید لینک پیش\u200Cنمایش")]
    [SettingsField(SettingsFieldKind.Text, Group = "لینک پیش\u200Cنمایش", Order = 40,
        Sensitive = true, ReadOnly = true,
        Help = "این کلید هرگز به کلاینت فرستاده نمی\u200Cشود؛ برای تعویضش «ساخت لینک پیش\u200Cنمایش تازه» را بزنید.")]
    public string? BypassToken { get; set; }

    /// <summary>
    /// ToPolicy trims this value, so "  p  " becomes "p". A null, empty or whitespace-only value
    /// falls back to "preview".
    /// </summary>
    [StringLength(40)]
    [Display(Name = "نام پارامتر لینک پیش\u200Cنمایش")]
    [SettingsField(SettingsFieldKind.Text, Group = "لینک پیش\u200Cنمایش", Order = 41)]
    public string? BypassQueryKey { get; set; }

    /// <summary>
    /// This flag only gates BypassToken inside ToPolicy and is not itself copied to the policy.
    /// </summary>
    [Display(Name = "فعال\u200Cبودن لینک پیش\u200Cنمایش")]
    [SettingsField(SettingsFieldKind.Toggle, Group = "لینک پیش\u200Cنمایش", Order = 42)]
    public bool BypassLinkEnabled { get; set; }

    /// <summary>
    /// Read-only in the editor and left out of the policy, so the gate never sees who made the last
    /// change.
    /// </summary>
    [Display(Name = "آخرین تغییر توسط")]
    [SettingsField(SettingsFieldKind.Text, Group = "آخرین تغییر", Order = 50, ReadOnly = true)]
    public string? LastChangedBy { get; set; }

    /// <summary>
    /// Like LastChangedBy, this is read-only and is not carried into the policy.
    /// </summary>
    [Display(Name = "زمان آخرین تغییر")]
    [SettingsField(SettingsFieldKind.DateTime, Group = "آخرین تغییر", Order = 51, ReadOnly = true)]
    public DateTime? LastChangedAtUtc { get; set; }

    /// <summary>The value the gate reads.</summary>
    public MaintenancePolicy ToPolicy() => new()
    {
        Mode = Mode,
        StartsAtUtc = StartsAtUtc,
        EndsAtUtc = EndsAtUtc,
        Title = Title,
        Headline = Headline,
        MessageHtml = MessageHtml,
        LogoUrl = LogoUrl,
        BackgroundImageUrl = BackgroundImageUrl,
        ShowCountdown = ShowCountdown,
        ContactEmail = ContactEmail,
        ContactPhone = ContactPhone,
        Links = Links,
        CustomCss = CustomCss,
        FooterNote = FooterNote,
        RetryAfterSeconds = RetryAfterSeconds,
        AllowedIps = AllowedIps,
        AllowedPaths = AllowedPaths,
        AllowedUserNames = AllowedUserNames,
        AllowedRoles = AllowedRoles,
        AllowedUserAgents = AllowedUserAgents,
        AllowBypassPermission = AllowBypassPermission,

        // A disabled preview link carries no token.
        BypassToken = BypassLinkEnabled ? BypassToken : null,
        BypassQueryKey = string.IsNullOrWhiteSpace(BypassQueryKey) ? "preview" : BypassQueryKey.Trim()
    };
}
