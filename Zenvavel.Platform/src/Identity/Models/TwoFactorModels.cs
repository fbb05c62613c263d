/*
 * Models for the two-factor sign-in screens: the admin policy form, a user's security summary,
 * TOTP setup data, code-entry forms for login and for management challenges, and the one-time
 * display of recovery codes. Input models carry data-annotation rules that MVC checks during model
 * binding, while display-only models use init-only properties set by the server.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Web.Mvc;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class TwoFactorSettingsModel
{
    [EnumDataType(typeof(TwoFactorPolicyMode))]
    [Display(Name = "سیاست ورود دومرحله‌ای")]
    public TwoFactorPolicyMode Policy { get; set; }

    [StringLength(64, ErrorMessage = "نام صادرکننده نمی‌تواند بیشتر از ۶۴ نویسه باشد.")]
    [Display(Name = "نام صادرکننده در برنامه احراز هویت")]
    public string? IssuerName { get; set; }

    /// <summary>
    /// BindNever and ValidateNever keep these counts out of form binding and validation, so a
    /// posted form cannot set them and they stay at zero unless the server fills them when building
    /// the model.
    /// </summary>
    [BindNever]
    [ValidateNever]
    public int ActiveUsers { get; init; }

    [BindNever]
    [ValidateNever]
    public int EnrolledUsers { get; init; }

    /// <summary>
    /// The difference is clamped at zero, so more enrolled than active users never shows a negative
    /// count: 10 active and 7 enrolled give 3, while 10 active and 12 enrolled give 0.
    /// </summary>
    public int MissingUsers => Math.Max(ActiveUsers - EnrolledUsers, 0);
}

public sealed class ProfileSecurityModel
{
    public TwoFactorPolicyMode Policy { get; init; }

    public bool IsEnabled { get; init; }

    public DateTimeOffset? EnabledOnUtc { get; init; }

    public bool HasPendingEnrollment { get; init; }

    public DateTimeOffset? PendingExpiresOnUtc { get; init; }

    public int UnusedRecoveryCodes { get; init; }

    public DateTimeOffset? LockedUntilUtc { get; init; }
}

public sealed class TotpSetupModel
{
    public string SecretBase32 { get; init; } = string.Empty;

    public string QrCodeUrl { get; init; } = string.Empty;

    public DateTimeOffset ExpiresOnUtc { get; init; }

    public bool IsForced { get; init; }

    public bool IsReplacement { get; init; }

    public string ConfirmAction { get; init; } = string.Empty;

    public string CancelAction { get; init; } = string.Empty;
}

public sealed class TwoFactorCodeInput
{
    public bool UseRecoveryCode { get; set; }

    [Required(ErrorMessage = "کد را وارد کنید.")]
    [StringLength(32, ErrorMessage = "کد واردشده معتبر نیست.")]
    [Display(Name = "کد تأیید")]
    public string Code { get; set; } = string.Empty;
}

public sealed class TwoFactorLoginModel
{
    public bool UseRecoveryCode { get; set; }

    [Required(ErrorMessage = "کد را وارد کنید.")]
    [StringLength(32, ErrorMessage = "کد واردشده معتبر نیست.")]
    [Display(Name = "کد تأیید")]
    [ModelBinder(typeof(OtpCodeModelBinder))]
    public string Code { get; set; } = string.Empty;
}

public sealed class ForcedTwoFactorEnrollmentModel
{
    public TotpSetupModel? Setup { get; init; }
}

public sealed class TwoFactorManagementChallengeModel
{
    public bool UseRecoveryCode { get; set; }

    /// <summary>
    /// EnumDataType makes validation reject a posted number that is not a defined
    /// TwoFactorManagementOperation value, because plain enum binding would otherwise accept it.
    /// </summary>
    [EnumDataType(typeof(TwoFactorManagementOperation))]
    public TwoFactorManagementOperation Operation { get; set; }

    [Required(ErrorMessage = "کد را وارد کنید.")]
    [StringLength(32, ErrorMessage = "کد واردشده معتبر نیست.")]
    [Display(Name = "کد تأیید")]
    [ModelBinder(typeof(OtpCodeModelBinder))]
    public string Code { get; set; } = string.Empty;
}

public sealed class TwoFactorRecoveryCodesModel
{
    public IReadOnlyList<string> Codes { get; init; } = Array.Empty<string>();

    public string ContinueUrl { get; init; } = "/my/profile/security";

    public string AccountLabel { get; init; } = string.Empty;
}
