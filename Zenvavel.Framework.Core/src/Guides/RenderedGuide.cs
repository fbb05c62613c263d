namespace Zenvavel.Framework.Core.Guides;

/// <summary>A guide rendered to HTML with its heading outline.</summary>
public sealed record RenderedGuide(string Html, IReadOnlyList<GuideOutlineEntry> Outline);
