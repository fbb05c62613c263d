using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms;

/// <summary>
/// Typed contract for Zenvavel's own outbound text messages.
/// </summary>
/// <remarks>
/// Each member is the *only* way platform code may send that kind of message, which
/// keeps every template and its declared parameters reviewable in one place and
/// removes string placeholders from Razor and from controllers. Members resolve a
/// <b>published</b> revision, so an unsaved draft can never reach a recipient; a
/// blocked number and a disabled provider both surface as a structured failure
/// rather than a silent no-op.
/// </remarks>
[SmsCatalog(Source = "Platform", Category = "سامانه")]
public interface IPlatformSms
{
    /// <summary>Sends a one-off message from the administration panel.</summary>
    [SmsTemplate("platform.test", Title = "پیامک آزمایشی",
        Description = "برای اطمینان از درست بودن تنظیمات درگاه و شناسهٔ قالب.",
        SampleText = "پیامک آزمایشی پوشش. کد: {code}")]
    [SmsPriority(SmsPriority.Critical)]
    Task<Result<SmsReceipt>> TestAsync(string phone,
        [SmsParameter("code", Label = "کد نمونه", Sample = "۱۲۳۴۵")] string code);

    /// <summary>Sends a one-time login code.</summary>
    [SmsTemplate("auth.otp", Title = "کد ورود یک‌بارمصرف",
        Description = "کد تأیید ورود یا احراز شماره موبایل.", Category = "احراز هویت",
        SampleText = "کد ورود شما: {code}\nاین کد تا {minutes} دقیقه معتبر است.")]
    [SmsPriority(SmsPriority.Critical)]
    Task<Result<SmsReceipt>> OneTimeCodeAsync(string phone,
        [SmsParameter("code", Label = "کد", Sample = "۴۸۲۱۳")] string code,
        [SmsParameter("minutes", Label = "مدت اعتبار (دقیقه)", Sample = "۲")] string minutes);

    /// <summary>Sends the confirmation code that concludes self-service registration.</summary>
    [SmsTemplate("auth.register.code", Title = "کد تأیید ثبت‌نام",
        Description = "کدی که کاربر تازه‌ثبت‌نام‌کرده برای فعال‌شدن حسابش وارد می‌کند.",
        Category = "احراز هویت",
        SampleText = "کد تأیید ثبت‌نام شما: {code}\nاین کد تا {minutes} دقیقه معتبر است.")]
    [SmsPriority(SmsPriority.Critical)]
    Task<Result<SmsReceipt>> RegistrationCodeAsync(string phone,
        [SmsParameter("code", Label = "کد", Sample = "۴۸۲۱۳")] string code,
        [SmsParameter("minutes", Label = "مدت اعتبار (دقیقه)", Sample = "۱۰")] string minutes);

    /// <summary>Sends a one-time confirmation URL for self-service registration.</summary>
    /// <remarks>
    /// The URL binds recipient, purpose, expiry, and a one-time nonce, which is what
    /// keeps a leaked link from registering anyone.
    /// </remarks>
    [SmsTemplate("auth.register.link", Title = "پیوند تأیید ثبت‌نام",
        Description = "پیوند یک‌بارمصرفی که حساب تازه‌ساخته‌شده را فعال می‌کند.",
        Category = "احراز هویت",
        SampleText = "برای تکمیل ثبت‌نام در {site} این پیوند را باز کنید:\n{link}")]
    [SmsPriority(SmsPriority.Critical)]
    Task<Result<SmsReceipt>> RegistrationLinkAsync(string phone,
        [SmsParameter("site", Label = "نام سایت", Sample = "پوشش")] string site,
        [SmsParameter("link", Label = "پیوند تأیید", Sample = "https://example.com/r/AbC123", MaxLength = 400)] string link);
}
