namespace Zenvavel.Framework.Core.Security;

/// <summary>One stored document of a builder surface, as the builder opens it.</summary>
public sealed record BuilderSurfaceDocument
{
    /// <summary>The builder's heading for the document.</summary>
    public required string Title { get; init; }

    /// <summary>The document JSON; empty for a document never saved.</summary>
    public required string DocumentJson { get; init; }

    /// <summary>Where the builder previews the document; null when it has no live canvas.</summary>
    public string? CanvasUrl { get; init; }

    /// <summary>The toast shown after a save; null uses the builder's default.</summary>
    public string? SavedMessage { get; init; }
}
