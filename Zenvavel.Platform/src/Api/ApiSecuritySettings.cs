using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Api;

/// <summary>
/// تنظیمات امنیت سرویس‌های API — CORS، سیاست نرخ، محدودیت نشانی مبدأ و توکن تازه‌سازی.
///
/// چند انتخاب آگاهانه:
/// <list type="bullet">
///   <item>هیچ‌جای این تنظیمات «مبدأ عمومی» را فعال نمی‌کند —
///   یک مبدأ مجاز حتماً باید وارد شود.</item>
///   <item><see cref="AllowCredentials"/> فقط با <see cref="CorsEnabled"/> معنا
///   دارد.</item>
/// </list>
/// </summary>
public sealed class ApiSecuritySettings : ISettings, IValidatableObject
{
    public static string SettingsKey => "platform.api.security";

    public static SettingsScope Scope => SettingsScope.Global;

    [Display(Name = "اجازهٔ فراخوانی از مبدأهای دیگر (CORS)")]
    public bool CorsEnabled { get; set; }

    [Display(Name = "مبدأهای مجاز")]
    public IList<string> AllowedOrigins { get; set; } = [];

    [Display(Name = "ارسال کوکی به‌همراه درخواست‌های میان‌مبدأ")]
    public bool AllowCredentials { get; set; }

    /// <summary>
    /// 0 is allowed; the upper bound is one day in seconds.
    /// </summary>
    [Range(0, 86_400)]
    [Display(Name = "مدت اعتبار پاسخ preflight (ثانیه)")]
    public int PreflightMaxAgeSeconds { get; set; } = 600;

    [Range(1, 100_000)]
    [Display(Name = "سقف درخواست در دقیقه (به‌ازای هر نشانی)")]
    public int RateLimitPermitsPerMinute { get; set; } = 120;

    [Display(Name = "نشانی‌های مجاز (IP یا CIDR)")]
    public IList<string> AllowedIpAddresses { get; set; } = [];

    /// <summary>صدور توکن تازه‌سازی در ورود موبایل.</summary>
    [Display(Name = "صدور توکن تازه‌سازی")]
    public bool RefreshTokensEnabled { get; set; } = true;

    /// <summary>روزهای نگه‌داشت هر توکن تازه‌سازی.</summary>
    [Range(1, 365)]
    [Display(Name = "طول عمر توکن تازه‌سازی (روز)")]
    public int RefreshTokenLifetimeDays { get; set; } = 14;

    /// <summary>بیشینهٔ عمر یک نشست؛ ورود دوبارهٔ واقعی فقط اینجا لازم می‌شود.</summary>
    [Range(1, 3650)]
    [Display(Name = "بیشینهٔ عمر یک نشست (روز)")]
    public int RefreshSessionMaxLifetimeDays { get; set; } = 90;

    /// <summary>سقف نشست‌های همزمان هر کاربر؛ از انباشت بی‌پایان جلوگیری می‌کند.</summary>
    [Range(1, 100)]
    [Display(Name = "بیشینهٔ نشست‌های فعال هر کاربر")]
    public int MaxActiveRefreshTokensPerUser { get; set; } = 10;

    /// <summary>
    /// Every invalid origin and address is reported individually, so one save can return several
    /// errors.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Duplicates differing only in case are validated once, since Normalize deduplicates
        // ignoring case.
        foreach (var origin in Normalize(AllowedOrigins).Where(candidate => !IsValidOrigin(candidate)))
        {
            yield return new ValidationResult(
                $"«{origin}» یک مبدأ معتبر نیست. قالب درست: https://app.example.com (بدون مسیر و بدون / پایانی، و بدون «*»).",
                [nameof(AllowedOrigins)]);
        }

        foreach (var entry in Normalize(AllowedIpAddresses).Where(candidate => !IpAddressMatcher.IsValidEntry(candidate)))
        {
            yield return new ValidationResult(
                $"«{entry}» یک نشانی IP یا محدودهٔ CIDR معتبر نیست.",
                [nameof(AllowedIpAddresses)]);
        }

        // Whitespace-only entries don't count as origins here, so a list of blanks still fails.
        if (CorsEnabled && !Normalize(AllowedOrigins).Any())
        {
            yield return new ValidationResult(
                "برای فعال‌کردن CORS دست‌کم یک مبدأ مجاز لازم است؛ هیچ مبدأ عمومی («*») پذیرفته نمی‌شود.",
                [nameof(AllowedOrigins)]);
        }

        // Credentials without CORS are rejected here; ToPolicy also forces them off in that case.
        if (AllowCredentials && !CorsEnabled)
        {
            yield return new ValidationResult(
                "ارسال کوکی فقط وقتی معنا دارد که CORS فعال باشد.",
                [nameof(AllowCredentials)]);
        }
    }

    /// <summary>تصویر پایدارِ تنظیمات که میان‌افزار در هر درخواست می‌خواند.</summary>
    public ApiSecurityPolicy ToPolicy()
        => new()
        {
            CorsEnabled = CorsEnabled,
            AllowedOrigins = Normalize(AllowedOrigins)
                .Where(IsValidOrigin)
                .Select(origin => new Uri(origin).GetLeftPart(UriPartial.Authority))
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            AllowCredentials = AllowCredentials && CorsEnabled,
            PreflightMaxAgeSeconds = PreflightMaxAgeSeconds,
            RateLimitPermitsPerMinute = RateLimitPermitsPerMinute,
            AllowedIpAddresses = Normalize(AllowedIpAddresses)
                .Select(IpAddressMatcher.Normalize)
                .Where(entry => entry != null)
                .Select(entry => entry!)
                .ToList(),
            RefreshTokensEnabled = RefreshTokensEnabled,
            RefreshTokenLifetime = TimeSpan.FromDays(Math.Clamp(RefreshTokenLifetimeDays, 1, 365)),
            RefreshSessionMaxLifetime = TimeSpan.FromDays(Math.Clamp(RefreshSessionMaxLifetimeDays, 1, 3650)),
            MaxActiveRefreshTokensPerUser = Math.Clamp(MaxActiveRefreshTokensPerUser, 1, 100),
        };

    /// <summary>
    /// مقدارها را پیرایش می‌کند، خالی‌ها را کنار می‌گذارد و تکراری‌ها را
    /// (بی‌توجه به بزرگی و کوچکی حروف) حذف می‌کند.
    /// </summary>
    private static IEnumerable<string> Normalize(IEnumerable<string>? values)
        => (values ?? [])
            .Select(value => value?.Trim() ?? string.Empty)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// مبدأ معتبر: نشانی مطلق http یا https، بدون مسیر، پرس‌وجو یا قطعه.
    /// </summary>
    public static bool IsValidOrigin(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && string.IsNullOrEmpty(uri.PathAndQuery.TrimStart('/'))
            && string.IsNullOrEmpty(uri.Fragment)
            && string.Equals(value, uri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
}
