using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Framework.Core.Typography;

/// <summary>
/// Validates a setting that stores a font family key: a well-formed key of a registered family
/// (checked against <see cref="IFontFamilyRegistry"/> when the validation context can supply it),
/// or "inherit" / an empty value where allowed.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class FontFamilyKeyAttribute : ValidationAttribute
{
    public FontFamilyKeyAttribute() : base("مقدار «{0}» یک خانوادهٔ قلم معتبر نیست.")
    {
    }

    /// <summary>Accepts "inherit", which takes the surrounding font.</summary>
    public bool AllowInherit { get; set; }

    /// <summary>Accepts null or an empty string.</summary>
    public bool AllowEmpty { get; set; }

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is null || value is string { Length: 0 })
        {
            return AllowEmpty ? ValidationResult.Success : Fail(validationContext);
        }

        if (value is not string key)
        {
            return Fail(validationContext);
        }

        if (key == "inherit")
        {
            return AllowInherit ? ValidationResult.Success : Fail(validationContext);
        }

        if (!FontFamilyKeys.IsValidKey(key))
        {
            return Fail(validationContext);
        }

        return validationContext.GetService(typeof(IFontFamilyRegistry)) is IFontFamilyRegistry registry && registry.Find(key) is null
            ? Fail(validationContext)
            : ValidationResult.Success;
    }

    private ValidationResult Fail(ValidationContext context)
        => new(FormatErrorMessage(context.DisplayName), context.MemberName is { } member ? [member] : null);
}
