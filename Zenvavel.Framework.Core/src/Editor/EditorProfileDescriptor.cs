namespace Zenvavel.Framework.Core.Editor;

/// <summary>A named rich-text editor preset. Source view, media library and status bar are on unless a profile turns them off.</summary>
public sealed record EditorProfileDescriptor
{
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public IReadOnlyList<string> Plugins { get; init; } = [];

    public IReadOnlyList<string> MenuBar { get; init; } = [];

    /// <summary>One entry per toolbar row; a pipe separates button groups.</summary>
    public IReadOnlyList<string> Toolbar { get; init; } = [];

    public bool SourceView { get; init; } = true;

    public bool MediaLibrary { get; init; } = true;

    public bool StatusBar { get; init; } = true;

    public int MinHeight { get; init; }

    public int? MaxHeight { get; init; }

    /// <summary>Further options handed to the editor as they are.</summary>
    public IReadOnlyDictionary<string, object?>? Extra { get; init; }
}
