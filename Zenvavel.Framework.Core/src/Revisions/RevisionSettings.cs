/*
 * Holds the revision retention settings stored under the platform.revisions key, with the
 * validation ranges the settings form enforces.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Revisions;

/// <summary>How long content revisions are kept.</summary>
public sealed class RevisionSettings : ISettings
{
    public static string SettingsKey => "platform.revisions";

    [Range(1, 500)]
    [Display(Name = "تعداد نسخه‌های نگه‌داشته‌شده برای هر محتوا")]
    public int KeepLastRevisions { get; set; } = 25;

    /// <summary>
    /// The range allows zero, which the help text says turns off age-based removal.
    /// </summary>
    [Range(0, 3650)]
    [Display(Name = "حداکثر عمر نسخه‌ها (روز)")]
    [SettingsField(SettingsFieldKind.Auto, Help = "مقدار صفر یعنی نسخه‌ها بر اساس عمرشان حذف نمی‌شوند.")]
    public int MaxAgeDays { get; set; }

    [Display(Name = "پاک‌سازی خودکار")]
    public bool AutoPurgeEnabled { get; set; }

    /// <summary>
    /// Capped at 168 hours, one week.
    /// </summary>
    [Range(1, 168)]
    [Display(Name = "فاصلهٔ پاک‌سازی خودکار (ساعت)")]
    public int PurgeIntervalHours { get; set; } = 24;
}
