namespace Zenvavel.Framework.Core.Typography;

/// <summary>
/// One packaged font file: a same-origin root-relative path, a CSS font-weight (one weight or a
/// variable range such as "100 900"), a font-style and an optional unicode-range.
/// </summary>
public sealed record FontFace(string Path, string Weight, string Style = "normal", string? UnicodeRange = null);
