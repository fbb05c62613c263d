/*
 * Holds the site-scoped mobile pairing settings, stored under the key platform.mobile: an on/off
 * switch, the pairing-code lifetime, the device limit, the two-factor requirement and the allowed
 * clock skew. Each numeric property carries a Range attribute, so an out-of-range value fails
 * data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.MobileAccess;

public sealed class MobileAccessSettings : ISettings
{
    public static string SettingsKey => "platform.mobile";

    public static SettingsScope Scope => SettingsScope.Site;

    [Display(Name = "فعال بودن اتصال اپ موبایل")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The lifetime runs from 1 to 1440 minutes, so at most one day. It defaults to 15.
    /// </summary>
    [Range(1, 1440)]
    [Display(Name = "اعتبار کد اتصال (دقیقه)")]
    public int PairingCodeLifetimeMinutes { get; set; } = 15;

    [Range(1, 50)]
    [Display(Name = "بیشینهٔ دستگاه فعال هر کاربر")]
    public int MaxDevicesPerUser { get; set; } = 5;

    [Display(Name = "الزام ورود دومرحله‌ای برای ساخت کد اتصال")]
    public bool RequireTwoFactorForPairing { get; set; } = true;

    /// <summary>
    /// The skew is measured in seconds and runs from 5 to 300, so at most five minutes. It defaults
    /// to 60.
    /// </summary>
    [Range(5, 300)]
    [Display(Name = "بیشینهٔ اختلاف ساعت دستگاه (ثانیه)")]
    public int ProofSkewSeconds { get; set; } = 60;
}
