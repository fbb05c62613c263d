namespace Zenvavel.Framework.Core.Localization;

/// <summary>Where a menu item that points at content leads, in one culture.</summary>
/// <param name="Label">The content's title; empty when it has none in that culture.</param>
/// <param name="Url">The content's path.</param>
/// <param name="IsAvailable">False hides the item, e.g. for unpublished content.</param>
public sealed record MenuLinkTarget(string Label, string Url, bool IsAvailable)
{
    /// <summary>An available target at <paramref name="url"/>; a null <paramref name="label"/> leaves the title empty.</summary>
    public MenuLinkTarget(string url, string? label)
        : this(label ?? string.Empty, url, true)
    {
    }
}
