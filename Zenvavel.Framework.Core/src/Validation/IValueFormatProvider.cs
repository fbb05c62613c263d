namespace Zenvavel.Framework.Core.Validation;

/// <summary>Contributes value formats to the <see cref="IValueFormatRegistry"/>.</summary>
public interface IValueFormatProvider
{
    IEnumerable<IValueFormat> GetFormats();
}
