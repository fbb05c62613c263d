namespace Zenvavel.Framework.Core.Builder;

/// <summary>One document of a surface, as listed for the editor.</summary>
public sealed record BuilderSurfaceEntry(string Key, string Title);
