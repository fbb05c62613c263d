namespace Zenvavel.Framework.Core.Typography;

/// <summary>Contributes font families to the registry.</summary>
public interface IFontFamilyProvider
{
    IEnumerable<FontFamilyDescriptor> GetFonts();
}
