using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Security;

/// <summary>Issues SMS one-time codes for a purpose ("login", "verify-phone") and verifies them.</summary>
public interface IOneTimeCodeService
{
    Task<Result<OneTimeCodeIssued>> RequestAsync(string recipient, string purpose, string? ipAddress = null,
        CancellationToken cancellationToken = default);

    /// <summary>As the short overload; a repeated <paramref name="idempotencyKey"/> returns the code already issued instead of sending another.</summary>
    Task<Result<OneTimeCodeIssued>> RequestAsync(string recipient, string purpose, string? ipAddress, string? idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>The timers of a challenge that can still be answered; <c>null</c> when there is none.</summary>
    Task<OneTimeCodeState?> FindActiveAsync(Guid challengeId, string purpose, string? recipient = null,
        CancellationToken cancellationToken = default);

    /// <summary>Consumes the challenge when the code matches, giving the number it proved.</summary>
    Task<Result<string>> VerifyAsync(Guid challengeId, string code, string purpose, CancellationToken cancellationToken = default);
}

/// <summary>A code that was sent: its challenge, when it expires, when another may be asked for, and to whom (masked).</summary>
public sealed record OneTimeCodeIssued(
    Guid ChallengeId,
    DateTimeOffset ExpiresOnUtc,
    DateTimeOffset ResendAllowedOnUtc,
    string MaskedRecipient);

/// <summary>A live challenge's timers, in whole seconds rounded up.</summary>
public sealed record OneTimeCodeState(Guid ChallengeId, int SecondsUntilExpiry, int SecondsUntilResend);

public static class OneTimeCodeErrors
{
    public static Error Disabled { get; } = new("otp.disabled", "ورود با کد یک‌بارمصرف غیرفعال است.");

    public static Error InvalidNumber { get; } = new("otp.invalid_number", "شمارهٔ موبایل معتبر نیست.");

    public static Error NotFound { get; } = new("otp.not_found", "کد تأیید پیدا نشد؛ دوباره درخواست کنید.");

    public static Error TooMany { get; } = new("otp.too_many", "درخواست‌های کد برای این شماره از حد مجاز گذشت؛ بعداً تلاش کنید.");

    public static Error NotSent { get; } = new("otp.not_sent", "کد تأیید ارسال نشد؛ کمی بعد دوباره تلاش کنید.");

    public static Error Expired { get; } = new("otp.expired", "مهلت کد تأیید تمام شده است؛ کد تازه‌ای درخواست کنید.");

    public static Error Exhausted { get; } = new("otp.exhausted", "دفعات مجاز واردکردن کد تمام شد؛ کد تازه‌ای درخواست کنید.");

    public static Error TooSoon(int seconds) => new("otp.too_soon", $"برای درخواست کد تازه {seconds} ثانیه صبر کنید.");

    public static Error Incorrect(int remainingAttempts) =>
        new("otp.incorrect", $"کد واردشده درست نیست؛ {remainingAttempts} بار دیگر می‌توانید تلاش کنید.");
}
