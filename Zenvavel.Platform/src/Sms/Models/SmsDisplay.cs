/*
 * Maps SMS message, campaign, priority, delivery and block enums to Persian labels, and message
 * and campaign statuses to tone names and icon classes, for views to render. Every member is a
 * static lookup with no shared state, so callers may use them in any order. Each switch ends in a
 * catch-all arm, so a value without its own arm still gets a label, tone or icon instead of
 * throwing. Phone does more than match: it normalizes a recipient number and falls back to the raw
 * text.
 */
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Models;

/// <summary>Persian labels and badge tones shared by the message views.</summary>
public static class SmsDisplay
{
    /// <summary>
    /// Fixed order of the nine message statuses shown as tabs; Icon has no arm for NotSent, so that
    /// tab's status gets the catch-all icon bi-dash-circle.
    /// </summary>
    public static IReadOnlyList<SmsMessageStatus> TabStatuses { get; } =
    [
        SmsMessageStatus.Pending, SmsMessageStatus.Scheduled, SmsMessageStatus.Sending,
        SmsMessageStatus.Sent, SmsMessageStatus.Delivered, SmsMessageStatus.Failed,
        SmsMessageStatus.Undelivered, SmsMessageStatus.Canceled, SmsMessageStatus.NotSent
    ];

    /// <summary>
    /// Any status value with no arm here, such as an integer cast outside the enum, is labelled
    /// نامشخص rather than throwing.
    /// </summary>
    public static string Label(SmsMessageStatus status) => status switch
    {
        SmsMessageStatus.Pending => "در صف",
        SmsMessageStatus.Scheduled => "زمان‌بندی‌شده",
        SmsMessageStatus.Sending => "در حال ارسال",
        SmsMessageStatus.Sent => "ارسال‌شده",
        SmsMessageStatus.Delivered => "تحویل‌شده",
        SmsMessageStatus.Failed => "ناموفق",
        SmsMessageStatus.Undelivered => "نرسیده",
        SmsMessageStatus.Canceled => "لغوشده",
        SmsMessageStatus.NotSent => "ارسال‌نشده",
        _ => "نامشخص"
    };

    /// <summary>
    /// Canceled, NotSent and any unlisted status all fall to secondary; the three in-progress
    /// states share info.
    /// </summary>
    public static string Tone(SmsMessageStatus status) => status switch
    {
        SmsMessageStatus.Delivered => "success",
        SmsMessageStatus.Sent => "primary",
        SmsMessageStatus.Pending or SmsMessageStatus.Scheduled or SmsMessageStatus.Sending => "info",
        SmsMessageStatus.Failed => "danger",
        SmsMessageStatus.Undelivered => "warning",
        _ => "secondary"
    };

    /// <summary>Leading status icon for a message.</summary>
    public static string Icon(SmsMessageStatus status) => status switch
    {
        SmsMessageStatus.Delivered => "bi-check2-all",
        SmsMessageStatus.Sent => "bi-check2",
        SmsMessageStatus.Pending => "bi-hourglass-split",
        SmsMessageStatus.Scheduled => "bi-clock",
        SmsMessageStatus.Sending => "bi-arrow-repeat",
        SmsMessageStatus.Failed => "bi-x-octagon",
        SmsMessageStatus.Undelivered => "bi-exclamation-triangle",
        SmsMessageStatus.Canceled => "bi-slash-circle",
        _ => "bi-dash-circle"
    };

    public static string Label(SmsCampaignStatus status) => status switch
    {
        SmsCampaignStatus.Preparing => "در حال آماده‌سازی",
        SmsCampaignStatus.Queued => "در صف",
        SmsCampaignStatus.Running => "در حال ارسال",
        SmsCampaignStatus.Completed => "تمام‌شده",
        SmsCampaignStatus.Canceled => "لغوشده",
        SmsCampaignStatus.Failed => "ناموفق",
        _ => "نامشخص"
    };

    /// <summary>
    /// Canceled is mapped to secondary explicitly, the same tone the catch-all gives.
    /// </summary>
    public static string Tone(SmsCampaignStatus status) => status switch
    {
        SmsCampaignStatus.Completed => "success",
        SmsCampaignStatus.Queued or SmsCampaignStatus.Running => "primary",
        SmsCampaignStatus.Preparing => "info",
        SmsCampaignStatus.Failed => "danger",
        SmsCampaignStatus.Canceled => "secondary",
        _ => "secondary"
    };

    /// <summary>
    /// A two-way test: every mode other than FreeText, any out-of-range value included, gets the
    /// template label.
    /// </summary>
    public static string Label(SmsCampaignMode mode) => mode == SmsCampaignMode.FreeText
        ? "متن آزاد (ارسال گروهی)" : "قالبی (ارسال سریع)";

    /// <summary>
    /// Every priority other than Critical and Bulk, the normal one included, is labelled "عادی".
    /// </summary>
    public static string Label(SmsPriority priority) => priority switch
    {
        SmsPriority.Critical => "فوری",
        SmsPriority.Bulk => "انبوه",
        _ => "عادی"
    };

    public static string Label(SmsDeliveryState state) => state switch
    {
        SmsDeliveryState.Delivered => "رسیده به گوشی",
        SmsDeliveryState.Undelivered => "نرسیده به گوشی",
        SmsDeliveryState.Relayed => "تحویل اپراتور",
        SmsDeliveryState.Enqueued => "در انتظار گزارش",
        SmsDeliveryState.OperatorError => "خطای اپراتور",
        SmsDeliveryState.Blocked => "شمارهٔ مسدود",
        _ => "نامشخص"
    };

    public static string Label(SmsBlockReason reason) => reason switch
    {
        SmsBlockReason.OptedOut => "لغو اشتراک گیرنده",
        SmsBlockReason.Blocked => "مسدود به دست مدیر",
        SmsBlockReason.GatewayBlacklisted => "فهرست سیاه اپراتور",
        _ => "نامشخص"
    };

    /// <summary>The recipient as a normalized Iranian mobile national number with Persian digits; falls back to raw.</summary>
    public static string Phone(string? recipient)
    {
        // Null, empty or whitespace input shows an em dash placeholder.
        if (string.IsNullOrWhiteSpace(recipient)) return "—";
        // When TryNormalize rejects the text, the recipient is returned unchanged with its
        // original digits, not converted to Persian ones.
        return SmsPhoneNumbers.TryNormalize(recipient, out var phone)
            ? phone.National.ToPersianDigits() : recipient;
    }
}
