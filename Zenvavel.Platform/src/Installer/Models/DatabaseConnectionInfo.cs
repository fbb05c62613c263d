/*
 * Holds the database settings entered during installation and validates them in two layers.
 * Attributes check required fields, lengths and the database-name pattern, while Validate adds
 * rules that depend on more than one field. Validate yields an error only when AuthMode is Sql
 * with a blank user name, or when a non-blank Schema is reserved or badly formed. A blank Schema
 * yields nothing.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Infrastructure.Data;

namespace Zenvavel.Platform.Features.Installer.Models;

public sealed class DatabaseConnectionInfo : IValidatableObject
{
    [Required(ErrorMessage = "آدرس سرور پایگاه‌داده را وارد کنید.")]
    [StringLength(256)]
    [Display(Name = "سرور")]
    public string Server { get; set; } = ".";

    /// <summary>
    /// The pattern accepts names such as "Zenvavel_1" or "_db", and rejects "1db", "my-db" or any
    /// name with non-ASCII letters.
    /// </summary>
    [Required(ErrorMessage = "نام پایگاه‌داده را وارد کنید.")]
    [StringLength(128)]
    [RegularExpression(
        @"^[A-Za-z_][A-Za-z0-9_]*$",
        ErrorMessage = "نام پایگاه‌داده باید با حرف یا زیرخط شروع شود و فقط شامل حروف انگلیسی، اعداد و زیرخط باشد.")]
    [Display(Name = "نام پایگاه‌داده")]
    public string Database { get; set; } = "Zenvavel";

    /// <summary>
    /// منبع ورود کاربر.
    /// </summary>
    [Display(Name = "نوع احراز هویت")]
    public DatabaseAuthMode AuthMode { get; set; }

    /// <summary>
    /// نام کاربری SQL Server (فقط در حالت SQL لازم است).
    /// </summary>
    [StringLength(128)]
    [Display(Name = "نام کاربری")]
    public string? UserName { get; set; }

    /// <summary>
    /// رمز عبور SQL Server (فقط در حالت SQL لازم است).
    /// </summary>
    [StringLength(128)]
    [DataType(DataType.Password)]
    [Display(Name = "رمز عبور")]
    public string? Password { get; set; }

    /// <summary>
    /// Optional; the name rules are enforced in Validate, not by attributes.
    /// </summary>
    [StringLength(64)]
    [Display(Name = "اسکیمای جداول")]
    public string? Schema { get; set; }

    [Display(Name = "رمزنگاری اتصال")]
    public bool Encrypt { get; set; }

    [Display(Name = "اعتماد به گواهی سرور")]
    public bool TrustServerCertificate { get; set; } = true;

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Only UserName is required in Sql mode; an empty Password passes validation.
        if (AuthMode is DatabaseAuthMode.Sql
            && string.IsNullOrWhiteSpace(UserName))
        {
            yield return new ValidationResult(
                "برای احراز هویت SQL Server، نام کاربری را وارد کنید.",
                [nameof(UserName)]);
        }

        if (!string.IsNullOrWhiteSpace(Schema))
        {
            // The trimmed copy is used only for the checks; the property keeps any surrounding
            // whitespace.
            var trimmed = Schema.Trim();

            // The reserved check runs first, and the else-if means Schema gets at most one error,
            // so a reserved name that is otherwise valid still gets the reserved message.
            if (ZenvavelSchema.IsReserved(trimmed))
            {
                yield return new ValidationResult(
                    "این اسکیما رزرو شده است. برای پیش‌فرض، این فیلد را خالی بگذارید.",
                    [nameof(Schema)]);
            }
            else if (!ZenvavelSchema.IsValidName(trimmed))
            {
                yield return new ValidationResult(
                    "اسکیمای جداول باید با حرف یا زیرخط شروع شود و فقط شامل حروف انگلیسی، اعداد و زیرخط باشد.",
                    [nameof(Schema)]);
            }
        }
    }
}
