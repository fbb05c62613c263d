/*
 * Site-scoped two-factor settings holding the policy mode and an optional issuer name of at most
 * 64 characters.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Identity;

/// <summary>Tenant two-factor policy.</summary>
public sealed class TwoFactorSettings : ISettings
{
    public static string SettingsKey => "identity.two-factor";

    public static SettingsScope Scope => SettingsScope.Site;

    /// <summary>
    /// EnumDataType makes validation reject a Policy value that is not one of the defined enum
    /// members.
    /// </summary>
    [EnumDataType(typeof(TwoFactorPolicyMode))]
    [Display(Name = "سیاست ورود دومرحله\u200cای")]
    public TwoFactorPolicyMode Policy { get; set; }

    [Display(Name = "نام صادرکننده در برنامه احراز هویت")]
    [StringLength(64)]
    public string? IssuerName { get; set; }
}
