namespace Zenvavel.Framework.Core.Typography;

/// <summary>The registered font families, looked up by key.</summary>
public interface IFontFamilyRegistry
{
    IReadOnlyList<FontFamilyDescriptor> All { get; }

    /// <summary>The families offered in pickers (hidden ones left out).</summary>
    IReadOnlyList<FontFamilyDescriptor> Selectable { get; }

    FontFamilyDescriptor? Find(string? key);

    /// <summary>The family's CSS stack, else <paramref name="fallback"/>, else "inherit".</summary>
    string Stack(string? key, string? fallback = null);

    /// <summary>The <c>@font-face</c> rules of the given families, each family once.</summary>
    string BuildFaceCss(IEnumerable<string> keys);
}
