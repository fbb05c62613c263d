namespace Zenvavel.Framework.Core.Localization;

/// <summary>A content language of the site.</summary>
public sealed class LanguageInfo(Guid id, string code, string name, string nativeName, bool isRtl, bool isDefault)
{
    public Guid Id { get; } = id;

    /// <summary>The culture code, e.g. <c>fa-IR</c>.</summary>
    public string Code { get; } = code;

    /// <summary>The English name.</summary>
    public string Name { get; } = name;

    public string NativeName { get; } = nativeName;

    public bool IsRtl { get; } = isRtl;

    public bool IsDefault { get; } = isDefault;
}
