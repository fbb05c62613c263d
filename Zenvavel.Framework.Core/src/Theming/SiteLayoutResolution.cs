namespace Zenvavel.Framework.Core.Theming;

/// <summary>
/// What a header or footer slot renders: a layout part, nothing at all, or the theme's own markup.
/// </summary>
public sealed class SiteLayoutResolution
{
    private SiteLayoutResolution(Guid? partId, bool suppressDefault)
    {
        PartId = partId;
        SuppressDefault = suppressDefault;
    }

    /// <summary>The slot renders nothing, not even the theme's markup.</summary>
    public static SiteLayoutResolution Hidden { get; } = new(null, true);

    /// <summary>The slot renders the theme's own markup.</summary>
    public static SiteLayoutResolution ThemeOwned { get; } = new(null, false);

    /// <summary>The layout part to render, if any.</summary>
    public Guid? PartId { get; }

    /// <summary>Whether the theme's markup is suppressed when no part renders.</summary>
    public bool SuppressDefault { get; }

    /// <summary>The slot renders the given layout part instead of the theme's markup.</summary>
    public static SiteLayoutResolution Part(Guid partId) => new(partId, true);
}
