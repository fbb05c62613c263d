/*
 * Factories for the errors of the registration and contact-confirmation flow. Each pairs a stable
 * dotted code under registration.confirmation with a user-facing message. The fixed errors are
 * properties, and the two that carry a number are methods that put that number into the message.
 * Callers can tell failures apart by code alone, since no message text is part of the code.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The failures of registration and contact confirmation. Each access gives a fresh <see cref="Error"/>, so a
/// caller rewording one message changes no other.
/// </summary>
public static class RegistrationConfirmationErrors
{
    public static Error NotFound => new("registration.confirmation.not_found", "این پیوند یا کد تأیید معتبر نیست.");

    public static Error AlreadyConfirmed => new("registration.confirmation.already_confirmed", "این حساب پیش‌تر تأیید شده است.");

    public static Error Expired => new("registration.confirmation.expired", "مهلت این تأیید به پایان رسیده است؛ درخواست تأیید تازه بدهید.");

    public static Error Exhausted => new("registration.confirmation.exhausted", "تعداد تلاش‌های مجاز برای این کد تمام شده است؛ کد تازه بخواهید.");

    public static Error Disabled => new("registration.confirmation.disabled", "تأیید حساب در این سایت فعال نیست.");

    public static Error NoChannel => new("registration.confirmation.no_channel", "روشی برای ارسال پیام تأیید در دسترس نیست.");

    public static Error MissingContact => new("registration.confirmation.missing_contact", "نشانی یا شماره‌ای برای ارسال پیام تأیید در حساب ثبت نشده است.");

    public static Error NotSent => new("registration.confirmation.not_sent", "ارسال پیام تأیید ناموفق بود؛ کمی بعد دوباره تلاش کنید.");

    public static Error TooMany => new("registration.confirmation.too_many", "تعداد درخواست‌های ارسال بیش از حد مجاز است؛ بعداً تلاش کنید.");

    /// <summary>
    /// The seconds value is placed into the message as given, with no range check. For example,
    /// TooSoon(30) gives code registration.confirmation.too_soon with 30 in its text.
    /// </summary>
    public static Error TooSoon(int seconds)
        => new("registration.confirmation.too_soon", $"برای ارسال دوباره {seconds} ثانیه صبر کنید.");

    /// <summary>
    /// The code stays the same whatever attemptsLeft is, so a caller that matches on the code
    /// treats every wrong-code failure alike. Only the number in the text varies.
    /// </summary>
    public static Error Incorrect(int attemptsLeft)
        => new("registration.confirmation.incorrect", $"کد واردشده درست نیست؛ {attemptsLeft} تلاش دیگر باقی است.");
}
