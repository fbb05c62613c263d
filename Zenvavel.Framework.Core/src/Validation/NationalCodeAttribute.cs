using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Framework.Core.Validation;

/// <summary>Validates an Iranian national code; an empty value passes (combine with Required to demand one).</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class NationalCodeAttribute : ValidationAttribute
{
    public NationalCodeAttribute() : base("«{0}» معتبر نیست.")
    {
    }

    public override bool IsValid(object? value) => value switch
    {
        null => true,
        string text when string.IsNullOrWhiteSpace(text) => true,
        string text => IranianIdentifiers.IsValidNationalCode(text),
        _ => false
    };
}
