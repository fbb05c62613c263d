using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Identity;

/// <summary>"Proof of ownership" gate between self-registration and a usable
/// account. <see cref="RegistrationConfirmationSettings.LifetimeMinutesFor"/>
/// hands the right lifetime to the code service.</summary>
public sealed class RegistrationConfirmationSettings : ISettings
{
    /// <summary>
    /// Tenant-scoped key under which these settings are stored; renaming it detaches settings
    /// already saved.
    /// </summary>
    public static string SettingsKey => "platform.auth.registration";

    public static SettingsScope Scope => SettingsScope.Site;

    /// <summary>What a registration does once the form is submitted.</summary>
    [Display(Name = "حالت تأیید ثبت\u200cنام")]
    public RegistrationConfirmationMode Mode { get; set; }

    [Display(Name = "ثبت ایمیل در فرم ثبت\u200cنام الزامی باشد")]
    public bool RequireEmailAtRegistration { get; set; }

    [Display(Name = "تأیید ایمیل الزامی باشد")]
    public bool RequireVerifiedEmail { get; set; }

    [Display(Name = "تأیید شماره موبایل الزامی باشد")]
    public bool RequireVerifiedMobile { get; set; }

    /// <summary>
    /// Any mode other than Disabled counts as enabled; only Required also blocks sign-in.
    /// </summary>
    public bool IsEnabled => Mode != RegistrationConfirmationMode.Disabled;

    /// <summary>
    /// True when either contact must be verified; RequireEmailAtRegistration alone does not make
    /// this true.
    /// </summary>
    public bool RequiresVerifiedContact => RequireVerifiedEmail || RequireVerifiedMobile;

    /// <summary>Whether a sign-in attempt is refused until ownership is proven.
    /// Only <see cref="RegistrationConfirmationMode.Required"/> does this.</summary>
    public bool BlocksSignIn => Mode == RegistrationConfirmationMode.Required;

    /// <summary>Whether a self-registered account may sign in before it is confirmed: true unless
    /// <see cref="BlocksSignIn"/>.</summary>
    public bool AllowSelfRegistration => !BlocksSignIn;

    [Display(Name = "حذف حساب\u200cهای تأییدنشده")]
    public bool DeleteUnconfirmedAccounts { get; set; }

    [Display(Name = "روش تأیید")]
    [StringLength(64)]
    public string Channel { get; set; } = "email";

    /// <summary>
    /// The range allows 1 to 168 hours, one week at most; LifetimeMinutesFor turns hours into
    /// minutes.
    /// </summary>
    [Display(Name = "اعتبار پیوند تأیید (ساعت)")]
    [Range(1, 24 * 7)]
    public int LinkLifetimeHours { get; set; } = 24;

    // Separate from the link lifetime on purpose: a form code is short-lived,
    // so the two cannot share one number.
    [Display(Name = "اعتبار کد تأیید (دقیقه)")]
    [Range(1, 120)]
    public int CodeLifetimeMinutes { get; set; } = 10;

    /// <summary>
    /// Between 4 and 8 digits; a code of 8 digits has ten thousand times as many values as one of
    /// 4.
    /// </summary>
    [Display(Name = "طول کد تأیید")]
    [Range(4, 8)]
    public int CodeLength { get; set; } = 6;

    [Display(Name = "حداکثر تلاش برای هر کد")]
    [Range(1, 10)]
    public int MaxCodeAttempts { get; set; } = 5;

    /// <summary>
    /// Time to wait between sends; MaxSendsPerRegistration caps the total over the whole
    /// registration.
    /// </summary>
    [Display(Name = "فاصلهٔ ارسال مجدد (ثانیه)")]
    [Range(30, 900)]
    public int ResendCooldownSeconds { get; set; } = 120;

    /// <summary>Total sends allowed for one registration — not just one cooldown
    /// window.</summary>
    [Display(Name = "حداکثر ارسال برای هر ثبت\u200cنام")]
    [Range(1, 20)]
    public int MaxSendsPerRegistration { get; set; } = 5;

    [Display(Name = "نگهداری درخواست\u200cهای تأیید (روز)")]
    [Range(1, 90)]
    public int RetentionDays { get; set; } = 14;

    /// <summary>
    /// Counted in days; it matters only when DeleteUnconfirmedAccounts is on.
    /// </summary>
    [Display(Name = "حذف پس از (روز)")]
    [Range(1, 365)]
    public int DeleteUnconfirmedAfterDays { get; set; } = 14;

    /// <summary>
    /// On by default, so the registration form does not reveal whether an account already exists.
    /// </summary>
    [Display(Name = "پنهان\u200cکردن وجود حساب در فرم ثبت\u200cنام")]
    public bool MaskExistingAccounts { get; set; } = true;

    [Display(Name = "اطلاع به صاحب حساب در صورت تلاش تکراری")]
    public bool NotifyExistingAccountOnDuplicate { get; set; } = true;

    [Display(Name = "موضوع ایمیل تأیید")]
    [StringLength(200)]
    public string? EmailSubject { get; set; }

    [Display(Name = "متن ایمیل تأیید (HTML)")]
    [StringLength(8000)]
    public string? EmailBodyHtml { get; set; }

    /// <summary>Lifetime for the decision that was just made — the link window
    /// for a link proof, the code window for a code proof.</summary>
    public int LifetimeMinutesFor(RegistrationConfirmationProof proof)
        => proof == RegistrationConfirmationProof.Code
            ? Math.Clamp(CodeLifetimeMinutes, 1, 120)
            : Math.Clamp(LinkLifetimeHours, 1, 168) * 60;
}
