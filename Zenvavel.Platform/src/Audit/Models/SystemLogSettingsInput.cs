using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Infrastructure.Logging;

namespace Zenvavel.Platform.Features.Audit.Models;

/// <summary>
/// The admin page's submit shape for <see cref="SystemLogSettings"/>. Stored settings hold the quiet-category rules as a
/// string collection while the page works with their display form (line-separated text), so the form binds to this type
/// and stays the one place that formatting lives.
/// </summary>
public sealed class SystemLogSettingsInput
{
    /// <summary>Whether capture is on at all.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The capture floor; <c>null</c> takes the environment default.</summary>
    public LogLevel? MinimumLevel { get; set; }

    /// <summary>The <c>مدت نگه‌داری</c> window, in days.</summary>
    [Range(0, 3650, ErrorMessage = "مدت نگه‌داری باید بین ۰ تا ۳۶۵۰ روز باشد.")]
    public int RetentionDays { get; set; } = 60;

    /// <summary>Whether the scheduled purge actually deletes.</summary>
    public bool AutoPurgeEnabled { get; set; } = true;

    /// <summary>The <c>دسته‌های کم‌اهمیت</c> rules, one per line (or comma separated), as submitted and as rendered back.</summary>
    [StringLength(4000, ErrorMessage = "فهرست دسته‌های کم‌اهمیت طولانی‌تر از حد مجاز است.")]
    public string? QuietCategories { get; set; }

    /// <summary>Builds the form input from the settings that were loaded.</summary>
    public static SystemLogSettingsInput From(SystemLogSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return new SystemLogSettingsInput
        {
            Enabled = settings.Enabled,
            MinimumLevel = settings.MinimumLevel,
            RetentionDays = settings.RetentionDays,
            AutoPurgeEnabled = settings.AutoPurgeEnabled,
            QuietCategories = string.Join(Environment.NewLine, settings.QuietCategories)
        };
    }

    /// <summary>Splits the <c>دسته‌های کم‌اهمیت</c> text the admin typed into the rules the settings hold: one per line (or
    /// comma separated), trimmed, duplicates folded, and bounded to 100 entries.</summary>
    public static IList<string> ParseCategories(string? text)
    {
        // Null, empty or whitespace-only text clears every rule rather than failing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // Carriage return and line feed are both separators, so Windows and Unix line endings
        // alike yield no empty or half-trimmed entries. Duplicates fold ignoring case, the first
        // spelling kept, and the 100 cap applies after folding, so "Foo, foo" counts once.
        return text.Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(100)
            .ToList();
    }
}
