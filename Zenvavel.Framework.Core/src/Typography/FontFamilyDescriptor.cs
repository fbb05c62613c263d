namespace Zenvavel.Framework.Core.Typography;

/// <summary>
/// A curated font family. <see cref="Key"/> is what settings store; the display name and stack may
/// change without breaking stored references.
/// </summary>
public sealed class FontFamilyDescriptor
{
    public required string Key { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>The CSS font-family list; its first name is the family the faces declare.</summary>
    public required string CssStack { get; init; }

    public FontScript Script { get; init; }

    /// <summary>Position within its script in pickers.</summary>
    public int Order { get; init; }

    public string? License { get; init; }

    /// <summary>Packaged files; none for families the visitor's system must supply.</summary>
    public IReadOnlyList<FontFace> Faces { get; init; } = [];

    /// <summary>Still resolvable for stored values, but no longer offered in pickers.</summary>
    public bool Hidden { get; init; }
}
