using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>How the site sends SMS: the switches, batching, quiet hours, retention and delivery tracking.</summary>
public sealed class SmsSettings : ISettings
{
    public static string SettingsKey => "platform.sms";

    [Display(Name = "ارسال پیامک فعال است")]
    public bool IsEnabled { get; set; } = true;

    /// <summary>Messages are recorded but never handed to a gateway.</summary>
    [Display(Name = "حالت آزمایشی")]
    public bool TestMode { get; set; }

    [Display(Name = "اجازهٔ ارسال متن آزاد")]
    public bool AllowFreeTextSend { get; set; }

    /// <summary>When the first gateway fails, the next enabled one is tried.</summary>
    [Display(Name = "جایگزینی خودکار درگاه")]
    public bool FailoverEnabled { get; set; } = true;

    /// <summary>Country code used for numbers given without one.</summary>
    [Required, RegularExpression("^[0-9]{1,4}$"), Display(Name = "کد کشور پیش‌فرض")]
    public string DefaultCountryCode { get; set; } = "98";

    [Range(1, 1000), Display(Name = "اندازهٔ دستهٔ ارسال گروهی")]
    public int BulkBatchSize { get; set; } = 100;

    [Range(1, 10000), Display(Name = "اندازهٔ دستهٔ کارزار")]
    public int CampaignBatchSize { get; set; } = 500;

    /// <summary>A critical message older than this is dropped instead of sent late.</summary>
    [Range(1, 1440), Display(Name = "بیشینهٔ عمر پیامک فوری (دقیقه)")]
    public int CriticalMaxAgeMinutes { get; set; } = 10;

    /// <summary>Non-critical messages created inside the quiet hours are held until they end.</summary>
    [Display(Name = "ساعات سکوت")]
    public bool QuietHoursEnabled { get; set; }

    [Range(0, 23), Display(Name = "شروع ساعات سکوت")]
    public int QuietHoursStart { get; set; } = 22;

    [Range(0, 23), Display(Name = "پایان ساعات سکوت")]
    public int QuietHoursEnd { get; set; } = 8;

    [Display(Name = "پاک‌سازی خودکار تاریخچه")]
    public bool PurgeEnabled { get; set; } = true;

    [Range(0, 23), Display(Name = "ساعت پاک‌سازی")]
    public int PurgeHour { get; set; } = 3;

    [Range(0, 59), Display(Name = "دقیقهٔ پاک‌سازی")]
    public int PurgeMinute { get; set; }

    /// <summary>How long sent and pending messages are kept.</summary>
    [Range(1, 3650), Display(Name = "نگهداری پیامک‌ها (روز)")]
    public int RetentionDays { get; set; } = 90;

    /// <summary>How long failed messages are kept.</summary>
    [Range(1, 3650), Display(Name = "نگهداری پیامک‌های ناموفق (روز)")]
    public int FailedRetentionDays { get; set; } = 180;

    [Display(Name = "پاک‌سازی رکوردهای جاب")]
    public bool PurgeJobRecords { get; set; } = true;

    [Range(1, 3650), Display(Name = "نگهداری رکوردهای جاب (روز)")]
    public int JobRecordRetentionDays { get; set; } = 30;

    /// <summary>Delivery reports are polled from the gateways.</summary>
    [Display(Name = "پیگیری وضعیت تحویل")]
    public bool DeliveryTrackingEnabled { get; set; } = true;

    [Range(5, 1440), Display(Name = "فاصلهٔ پیگیری تحویل (دقیقه)")]
    public int DeliveryPollMinutes { get; set; } = 15;

    /// <summary>Only messages sent within this many hours are polled.</summary>
    [Range(1, 168), Display(Name = "بازهٔ پیگیری تحویل (ساعت)")]
    public int DeliveryPollWindowHours { get; set; } = 48;

    /// <summary>The retention of successful (not failed) messages, or of failed ones.</summary>
    public int RetentionDaysFor(bool success) => success ? RetentionDays : FailedRetentionDays;

    /// <summary>
    /// Whether <paramref name="time"/> falls in the quiet hours: from the start hour up to, not including, the end
    /// hour, across midnight when the start is later than the end; never when they are off or equal.
    /// </summary>
    public bool IsQuietAt(TimeOnly time)
    {
        if (!QuietHoursEnabled || QuietHoursStart == QuietHoursEnd)
        {
            return false;
        }

        return QuietHoursStart < QuietHoursEnd
            ? time.Hour >= QuietHoursStart && time.Hour < QuietHoursEnd
            : time.Hour >= QuietHoursStart || time.Hour < QuietHoursEnd;
    }
}
