/*
 * Holds the global OTP-by-SMS sign-in policy, stored under the "platform.otp" settings key. Each
 * numeric property is bounded by a Range attribute for DataAnnotations validation. The defaults
 * are a code length of 5, a 2-minute lifetime, a 90-second resend cooldown, 5 requests per hour, 5
 * attempts per code and 7 days of retention. Both switches default to false.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Identity;

/// <summary>The platform's OTP-by-SMS sign-in policy. One codebase-wide settings row.</summary>
public sealed class OtpSettings : ISettings
{
    public static string SettingsKey => "platform.otp";
    public static SettingsScope Scope => SettingsScope.Global;

    [Display(Name = "ورود با پیامک فعال باشد")]
    public bool IsEnabled { get; set; }

    [Range(4, 8)][Display(Name = "طول کد")]
    public int CodeLength { get; set; } = 5;

    [Range(1, 30)][Display(Name = "اعتبار کد (دقیقه)")]
    public int LifetimeMinutes { get; set; } = 2;

    [Range(15, 600)][Display(Name = "فاصلهٔ ارسال مجدد (ثانیه)")]
    public int ResendCooldownSeconds { get; set; } = 90;

    [Range(1, 20)][Display(Name = "حداکثر کد در ساعت برای هر شماره")]
    public int MaxRequestsPerHour { get; set; } = 5;

    [Range(1, 10)][Display(Name = "حداکثر تلاش برای هر کد")]
    public int MaxAttempts { get; set; } = 5;

    [Range(1, 90)][Display(Name = "نگهداری درخواست\u200Cهای منقضی (روز)")]
    public int RetentionDays { get; set; } = 7;

    [Display(Name = "ساخت حساب برای شمارهٔ ناشناس")]
    public bool AllowRegistration { get; set; }
}
