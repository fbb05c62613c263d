using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>Data-annotation validation of settings documents.</summary>
public static class SettingsValidation
{
    /// <summary>
    /// Every violation of the document's validation attributes and, when it implements
    /// <see cref="IValidatableObject"/>, of its own rules; empty when valid.
    /// </summary>
    public static IReadOnlyList<ValidationResult> Validate(this ISettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(settings, new ValidationContext(settings), results, validateAllProperties: true);
        return results;
    }
}
