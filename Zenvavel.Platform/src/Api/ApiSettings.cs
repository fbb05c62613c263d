/*
 * Global API settings stored under the key platform.api. They hold on/off switches for the API and
 * Swagger, the access-token lifetime and paging sizes, each bounded by a Range attribute, plus one
 * cross-field rule in Validate.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Api;

/// <summary>
/// تنظیمات عمومی سرویس‌های API.
/// </summary>
public sealed class ApiSettings : ISettings, IValidatableObject
{
    public static string SettingsKey => "platform.api";

    public static SettingsScope Scope => SettingsScope.Global;

    [Display(Name = "فعال بودن API")]
    public bool Enabled { get; set; } = true;

    [Display(Name = "نمایش مستندات Swagger")]
    public bool SwaggerEnabled { get; set; } = true;

    [Range(5, 1_440)]
    [Display(Name = "طول عمر توکن دسترسی (دقیقه)")]
    public int AccessTokenLifetimeMinutes { get; set; } = 60;

    [Range(1, 100)]
    [Display(Name = "اندازهٔ پیش‌فرض صفحه")]
    public int DefaultPageSize { get; set; } = 20;

    [Range(1, 200)]
    [Display(Name = "بیشینهٔ اندازهٔ صفحه")]
    public int MaxPageSize { get; set; } = 100;

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Range alone would allow DefaultPageSize 50 with MaxPageSize 30, and that pair fails
        // here; equal values pass, and the error is attached to MaxPageSize.
        if (MaxPageSize < DefaultPageSize)
        {
            yield return new ValidationResult("بیشینهٔ اندازهٔ صفحه نباید کوچک‌تر از اندازهٔ پیش‌فرض باشد.", [nameof(MaxPageSize)]);
        }
    }
}
