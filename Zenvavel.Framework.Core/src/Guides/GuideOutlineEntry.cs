namespace Zenvavel.Framework.Core.Guides;

/// <summary>
/// One outline entry: an id, its text and a level.
/// </summary>
public sealed record GuideOutlineEntry(string Id, string Text, int Level);
