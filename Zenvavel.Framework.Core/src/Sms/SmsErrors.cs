using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Sms;

/// <summary>The errors of the SMS pipeline, with stable codes.</summary>
public static class SmsErrors
{
    public const string DisabledCode = "sms.disabled";
    public const string ExpiredCode = "sms.expired";
    public const string NoProviderCode = "sms.no_provider";
    public const string NoRecipientsCode = "sms.no_recipients";
    public const string NoContentCode = "sms.no_content";
    public const string MessageMissingCode = "sms.message_missing";
    public const string MisconfiguredCode = "sms.misconfigured";
    public const string NotSupportedCode = "sms.not_supported";
    public const string ProviderRejectedCode = "sms.provider_rejected";
    public const string ProviderUnknownCode = "sms.provider_unknown";
    public const string ProviderUnreachableCode = "sms.provider_unreachable";
    public const string TemplateNotMappedCode = "sms.template_not_mapped";
    public const string TemplateUnknownCode = "sms.template_unknown";

    public static Error Disabled { get; } = new(DisabledCode, "ارسال پیامک در این سایت غیرفعال است.");

    public static Error Expired { get; } = new(ExpiredCode, "مهلت ارسال این پیامک گذشته است.");

    public static Error NoProvider { get; } = new(NoProviderCode, "هیچ درگاه پیامکی برای ارسال در دسترس نیست.");

    public static Error NoRecipients { get; } = new(NoRecipientsCode, "هیچ گیرندهٔ معتبری مشخص نشده است.");

    public static Error NoContent { get; } = new(NoContentCode, "نه قالبی برای پیامک مشخص شده و نه متنی.");

    public static Error MessageMissing(Guid messageId) => new(MessageMissingCode, $"پیامک {messageId} پیدا نشد.");

    /// <summary>The gateway's settings are wrong or incomplete; <paramref name="message"/> says what to fix.</summary>
    public static Error Misconfigured(string message) => new(MisconfiguredCode, message);

    public static Error NotSupported(string feature) => new(NotSupportedCode, $"این درگاه از «{feature}» پشتیبانی نمی‌کند.");

    /// <summary>The gateway answered and refused the request.</summary>
    public static Error ProviderRejected(string message) => new(ProviderRejectedCode, message);

    public static Error ProviderUnknown(string providerId) => new(ProviderUnknownCode, $"درگاه پیامکی «{providerId}» نصب نیست.");

    /// <summary>The gateway could not be reached or gave no readable answer in time.</summary>
    public static Error ProviderUnreachable(string message) => new(ProviderUnreachableCode, message);

    public static Error TemplateNotMapped(string templateCode) =>
        new(TemplateNotMappedCode, $"شناسهٔ قالب «{templateCode}» برای این درگاه ثبت نشده است.");

    public static Error TemplateUnknown(string templateCode) =>
        new(TemplateUnknownCode, $"قالب پیامکی «{templateCode}» تعریف نشده است.");

    /// <summary>
    /// Whether a message that failed with this code may succeed if sent again later unchanged: only
    /// when the gateway could not be reached. A refusal, a bad number or a missing mapping stays.
    /// </summary>
    public static bool IsRetryable(string? code) => code == ProviderUnreachableCode;
}
