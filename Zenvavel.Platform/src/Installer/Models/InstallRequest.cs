/*
 * Holds every field of the wizard's single install POST and validates it in two layers.
 * Per-property annotations check lengths, formats, the username pattern and the password
 * confirmation. Validate adds rules that depend on other fields. Site title and admin account
 * fields are required only when not restoring from backup. License, Redis and MongoDB details are
 * required only when the matching option is chosen. SiteHost and SiteUrl are filled in by the
 * controller rather than taken from the form.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Options;

namespace Zenvavel.Platform.Features.Installer.Models;

/// <summary>
/// Everything the first-run wizard collects in a single POST: the
/// application database connection plus the site, cache/integration and admin
/// settings.
/// </summary>
public sealed class InstallRequest : IValidatableObject
{
    /// <summary>Connection details for the application database the installer creates.</summary>
    public DatabaseConnectionInfo Database { get; set; } = new();

    /// <summary>
    /// Has no [Required] attribute: a blank title is rejected by Validate, and only for a fresh
    /// install.
    /// </summary>
    [Display(Name = "عنوان سایت")]
    [StringLength(128, ErrorMessage = "عنوان سایت نباید بیشتر از ۱۲۸ نویسه باشد.")]
    public string SiteTitle { get; set; } = "پوشش";

    /// <summary>
    /// Required, and capped at 10 characters, which fits tags such as fa-IR.
    /// </summary>
    [Required]
    [StringLength(10)]
    [Display(Name = "زبان پیش‌فرض")]
    public string Culture { get; set; } = "fa-IR";

    /// <summary>
    /// Defaults to the enum's zero value. Choosing Redis makes RedisConfiguration required in
    /// Validate.
    /// </summary>
    [Display(Name = "ارائه‌دهنده کش")]
    public CacheProvider CacheProvider { get; set; }

    [StringLength(512)]
    [Display(Name = "اتصال Redis")]
    public string? RedisConfiguration { get; set; }

    [StringLength(128)]
    [Display(Name = "پیشوند کلید Redis")]
    public string RedisInstanceName { get; set; } = "zenvavel:";

    /// <summary>
    /// When true, Validate requires both MongoConnectionString and MongoDatabase.
    /// </summary>
    [Display(Name = "استفاده از MongoDB")]
    public bool MongoEnabled { get; set; }

    [StringLength(512)]
    [Display(Name = "اتصال MongoDB")]
    public string? MongoConnectionString { get; set; }

    [StringLength(128)]
    [Display(Name = "نام پایگاه‌داده MongoDB")]
    public string? MongoDatabase { get; set; }

    /// <summary>
    /// Defaults to the enum's zero value. Key mode makes LicenseKey required in Validate.
    /// </summary>
    [Display(Name = "نوع لایسنس")]
    public InstallLicenseMode LicenseMode { get; set; }

    [StringLength(128)]
    [Display(Name = "کد لایسنس")]
    public string? LicenseKey { get; set; }

    /// <summary>The license code to validate/activate (null in Free mode).</summary>
    public string? EffectiveLicenseCode =>
        LicenseMode == InstallLicenseMode.Free ? null : LicenseKey?.Trim();

    [EmailAddress(ErrorMessage = "ایمیل معتبر نیست.")]
    [StringLength(256)]
    [Display(Name = "ایمیل مدیر")]
    public string AdminEmail { get; set; } = string.Empty;

    /// <summary>
    /// Must be 3 to 64 characters drawn only from ASCII letters, digits, underscore, dot, at sign
    /// and hyphen. For example, admin.01 passes, but a name with spaces or non-Latin letters fails.
    /// </summary>
    [StringLength(64, MinimumLength = 3, ErrorMessage = "نام کاربری باید بین ۳ تا ۶۴ نویسه باشد.")]
    [RegularExpression(@"^[A-Za-z0-9_.@\-]+$",
        ErrorMessage = "نام کاربری فقط می‌تواند شامل حروف انگلیسی، اعداد و نویسه‌های _ . @ - باشد.")]
    [Display(Name = "نام کاربری مدیر")]
    public string AdminUserName { get; set; } = string.Empty;

    /// <summary>
    /// This model checks only the length, 8 to 128 characters.
    /// </summary>
    [DataType(DataType.Password)]
    [StringLength(128, MinimumLength = 8, ErrorMessage = "رمز عبور باید حداقل ۸ نویسه باشد.")]
    [Display(Name = "رمز عبور مدیر")]
    public string AdminPassword { get; set; } = string.Empty;

    /// <summary>
    /// Compare fails whenever this differs from AdminPassword, including during a restore.
    /// </summary>
    [DataType(DataType.Password)]
    [Compare(nameof(AdminPassword), ErrorMessage = "تکرار رمز عبور مطابقت ندارد.")]
    [Display(Name = "تکرار رمز عبور")]
    public string AdminPasswordConfirm { get; set; } = string.Empty;

    /// <summary>
    /// When true, Validate skips the site title and admin account checks.
    /// </summary>
    [Display(Name = "بازیابی از پشتیبان")]
    public bool RestoreFromBackup { get; set; }

    /// <summary>
    /// Optional here: nothing in Validate requires it when RestoreFromBackup is set.
    /// </summary>
    [DataType(DataType.Password)]
    [StringLength(128)]
    [Display(Name = "رمز عبور بستهٔ پشتیبان")]
    public string? RestorePassphrase { get; set; }

    // The host the browser used to reach the installer; set from the request.
    public string? SiteHost { get; set; }

    // The scheme://host[:port] the browser used; set from the request.
    public string? SiteUrl { get; set; }

    /// <summary>Creates a request with the default values.</summary>
    public static InstallRequest CreateDefault() => new();

    /// <summary>
    /// Errors are yielded lazily and each names its property, so one pass can report several
    /// field-level messages at once.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // The four checks below run only for a fresh install.
        if (!RestoreFromBackup)
        {
            if (string.IsNullOrWhiteSpace(SiteTitle))
            {
                yield return new ValidationResult("عنوان سایت را وارد کنید.", [nameof(SiteTitle)]);
            }

            if (string.IsNullOrWhiteSpace(AdminEmail))
            {
                yield return new ValidationResult("ایمیل مدیر را وارد کنید.", [nameof(AdminEmail)]);
            }

            if (string.IsNullOrWhiteSpace(AdminUserName))
            {
                yield return new ValidationResult("نام کاربری مدیر را وارد کنید.", [nameof(AdminUserName)]);
            }

            if (string.IsNullOrWhiteSpace(AdminPassword))
            {
                yield return new ValidationResult("رمز عبور مدیر را وارد کنید.", [nameof(AdminPassword)]);
            }
        }

        // Uses the same rule as the controller's license check: a blank key fails in Key mode,
        // while Free mode ignores the key.
        if (LicenseMode == InstallLicenseMode.Key && string.IsNullOrWhiteSpace(LicenseKey))
        {
            yield return new ValidationResult(
                "کد لایسنس را وارد کنید، یا گزینه «نسخه رایگان» را انتخاب کنید.",
                [nameof(LicenseKey)]);
        }

        if (CacheProvider == CacheProvider.Redis && string.IsNullOrWhiteSpace(RedisConfiguration))
        {
            yield return new ValidationResult(
                "برای استفاده از Redis، رشته اتصال را وارد کنید.", [nameof(RedisConfiguration)]);
        }

        // The two MongoDB checks are independent, so enabling MongoDB with both fields blank
        // yields two errors.
        if (MongoEnabled && string.IsNullOrWhiteSpace(MongoConnectionString))
        {
            yield return new ValidationResult(
                "برای استفاده از MongoDB، رشته اتصال را وارد کنید.", [nameof(MongoConnectionString)]);
        }

        if (MongoEnabled && string.IsNullOrWhiteSpace(MongoDatabase))
        {
            yield return new ValidationResult(
                "برای استفاده از MongoDB، نام پایگاه‌داده را وارد کنید.", [nameof(MongoDatabase)]);
        }
    }
}
