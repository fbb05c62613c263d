/*
 * Form models for the sign-in, registration, code confirmation, password reset and two-step
 * screens. Each is checked by data annotations when MVC binds a posted form, and ReturnUrl is
 * carried along so the flow can go on where it began. The confirmation and two-step models pair
 * the entered code, bound through OtpCodeModelBinder, with an identifier and with code-length and
 * countdown values that describe the pending challenge. The types do not call one another; they
 * only carry values.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Validation;
using Zenvavel.Framework.Web.Mvc;
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class LoginInput
{
    [Display(Name = "نام کاربری، موبایل یا ایمیل"), Required(ErrorMessage = "نام کاربری، موبایل یا ایمیل را وارد کنید.")]
    public string UserName { get; set; } = string.Empty;

    [DataType(DataType.Password), Display(Name = "گذرواژه"), Required(ErrorMessage = "گذرواژه را وارد کنید.")]
    public string Password { get; set; } = string.Empty;

    [Display(Name = "مرا به خاطر بسپار")] public bool RememberMe { get; set; }
    public string? ReturnUrl { get; set; }
}

public sealed class RegisterInput
{
    /// <summary>
    /// There is no Required attribute here, so an empty national code passes; any check on a value
    /// that is given rests on the NationalCode attribute.
    /// </summary>
    [Display(Name = "کد ملی"), NationalCode] public string? NationalCode { get; set; }
    [Display(Name = "نام"), Required(ErrorMessage = "نام را وارد کنید."), StringLength(80)] public string FirstName { get; set; } = string.Empty;
    [Display(Name = "نام خانوادگی"), Required(ErrorMessage = "نام خانوادگی را وارد کنید."), StringLength(100)] public string LastName { get; set; } = string.Empty;
    /// <summary>
    /// Email is optional because EmailAddress accepts null, so only a non-empty entry is checked
    /// for format and its limit of 256 characters.
    /// </summary>
    [EmailAddress(ErrorMessage = "ایمیل واردشده معتبر نیست."), Display(Name = "ایمیل"), StringLength(256)] public string? Email { get; set; }
    /// <summary>
    /// The pattern takes 09 followed by exactly nine digits, so 11 characters in all; a +98 prefix,
    /// spaces or dashes fail.
    /// </summary>
    [Display(Name = "شماره موبایل"), Required(ErrorMessage = "شماره موبایل را وارد کنید."), RegularExpression(@"^09\d{9}$", ErrorMessage = "شماره موبایل باید با ۰۹ آغاز شود و ۱۱ رقم باشد.")] public string MobileNumber { get; set; } = string.Empty;
    /// <summary>
    /// The length must be between 8 and 128. The message names only the minimum, but a longer value
    /// also fails.
    /// </summary>
    [DataType(DataType.Password), Display(Name = "گذرواژه"), Required(ErrorMessage = "گذرواژه را وارد کنید."), StringLength(128, MinimumLength = 8, ErrorMessage = "گذرواژه باید حداقل ۸ نویسه باشد.")] public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Compare finds the other property by the string "Password", so renaming Password without
    /// updating this string breaks the match check.
    /// </summary>
    [DataType(DataType.Password), Display(Name = "تکرار گذرواژه"), Required(ErrorMessage = "تکرار گذرواژه را وارد کنید."), Compare("Password", ErrorMessage = "گذرواژه و تکرار آن یکسان نیستند.")] public string ConfirmPassword { get; set; } = string.Empty;
    /// <summary>
    /// With both the minimum and the maximum of Range set to true, only a ticked box validates, and
    /// an unticked false fails with this message.
    /// </summary>
    [Range(typeof(bool), "true", "true", ErrorMessage = "پذیرش قوانین استفاده الزامی است.")] public bool AcceptTerms { get; set; }
    public string? ReturnUrl { get; set; }
}

public sealed class RegistrationPendingInput
{
    /// <summary>
    /// Code is nullable and has no Required attribute, so a missing code does not fail validation
    /// here.
    /// </summary>
    [Display(Name = "کد تأیید")][ModelBinder(typeof(OtpCodeModelBinder))] public string? Code { get; set; }
    public Guid ConfirmationId { get; set; }
    public string? ReturnUrl { get; set; }
    public string MaskedDestination { get; set; } = string.Empty;
    public string ChannelName { get; set; } = string.Empty;
    public bool RequiresCode { get; set; }
    public bool IsEmailChannel { get; set; }
    /// <summary>
    /// The default length is 6 here, while TwoStepInput defaults to 5.
    /// </summary>
    public int CodeLength { get; set; } = 6;
    public int SecondsUntilExpiry { get; set; }
    public int SecondsUntilResend { get; set; }
    public int SendsRemaining { get; set; }
    public bool IsStale { get; set; }
}

public sealed class OtpLoginInput
{
    [Display(Name = "شماره موبایل"), Required(ErrorMessage = "شماره موبایل را وارد کنید."), RegularExpression(@"^09\d{9}$", ErrorMessage = "شماره موبایل باید با ۰۹ آغاز شود و ۱۱ رقم باشد.")] public string MobileNumber { get; set; } = string.Empty;
    public string? ReturnUrl { get; set; }
    public Guid? ChallengeId { get; set; }
}

public sealed class ForgotPasswordInput
{
    [EmailAddress(ErrorMessage = "ایمیل واردشده معتبر نیست."), Display(Name = "ایمیل حساب کاربری"), Required(ErrorMessage = "ایمیل را وارد کنید."), StringLength(256)] public string Email { get; set; } = string.Empty;
}

public sealed class ResetPasswordInput
{
    /// <summary>
    /// Email and Code are required but use the default error messages and have no display names.
    /// </summary>
    [EmailAddress, Required] public string Email { get; set; } = string.Empty;
    [Required] public string Code { get; set; } = string.Empty;
    [DataType(DataType.Password), Display(Name = "گذرواژه جدید"), Required(ErrorMessage = "گذرواژه جدید را وارد کنید."), StringLength(128, MinimumLength = 8, ErrorMessage = "گذرواژه باید حداقل ۸ نویسه باشد.")] public string Password { get; set; } = string.Empty;
    [DataType(DataType.Password), Display(Name = "تکرار گذرواژه جدید"), Required(ErrorMessage = "تکرار گذرواژه را وارد کنید."), Compare("Password", ErrorMessage = "گذرواژه و تکرار آن یکسان نیستند.")] public string ConfirmPassword { get; set; } = string.Empty;
}

public sealed class TwoStepInput
{
    [Display(Name = "کد تأیید")]
    [ModelBinder(typeof(OtpCodeModelBinder))]
    public string? Code { get; set; }
    public Guid ChallengeId { get; set; }
    public string? ReturnUrl { get; set; }
    /// <summary>
    /// The defaults are a 5-digit code and a 2-minute lifetime unless the code sets other values.
    /// </summary>
    public int CodeLength { get; set; } = 5;
    public int LifetimeMinutes { get; set; } = 2;
    public int SecondsUntilExpiry { get; set; }
    public int SecondsUntilResend { get; set; }
}

public sealed record PermissionCheckItem(string Name, string DisplayName, bool Selected);
