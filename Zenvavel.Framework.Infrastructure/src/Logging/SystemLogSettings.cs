using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Infrastructure.Logging;

/// <summary>
/// Admin-editable options for the database log provider.
/// </summary>
public sealed class SystemLogSettings : ISettings
{
    /// <summary>
    /// Framework-level setting: the log table is global and shared across tenants, so it lives
    /// in the unscoped settings store and every tenant sees one consistent value.
    /// </summary>
    public static string SettingsKey => "platform.logging";

    /// <summary>Logs are global, not per-tenant — see <see cref="SettingsKey"/>.</summary>
    public static SettingsScope Scope => SettingsScope.Global;

    [Display(Name = "ثبت لاگ در پایگاه‌داده")]
    public bool Enabled { get; set; }

    [Display(Name = "پایین‌ترین سطح ذخیره‌شده")]
    [SettingsField(SettingsFieldKind.Auto, Help = "خالی یعنی پیش‌فرض محیط اجرا استفاده شود.")]
    public LogLevel? MinimumLevel { get; set; }

    /// <summary>
    /// Zero turns off age-based deletion. The upper bound of 3650 days is about ten years.
    /// </summary>
    [Range(0, 3650)]
    [Display(Name = "نگهداری رکوردها (روز)")]
    [SettingsField(SettingsFieldKind.Auto, Help = "مقدار صفر یعنی رکوردها بر اساس عمرشان حذف نمی‌شوند.")]
    public int RetentionDays { get; set; }

    [Display(Name = "پاک‌سازی خودکار")]
    public bool AutoPurgeEnabled { get; set; }

    /// <summary>
    /// Categories forced up to warnings only, whatever the floor is.
    /// </summary>
    [Display(Name = "دسته‌های کم‌اهمیت (فقط از سطح Warning به بالا)")]
    public IList<string> QuietCategories { get; set; } = DefaultQuietCategories.ToList();

    public static readonly string[] DefaultQuietCategories =
    [
        "Microsoft.EntityFrameworkCore.Database.Command",
        "Microsoft.EntityFrameworkCore.Infrastructure",
        "Microsoft.EntityFrameworkCore.Query"
    ];
}
