namespace Zenvavel.Framework.Core.Assets;

/// <summary>A queued file asset (a stylesheet or a script) addressed by a logical path.</summary>
public sealed record ClientAssetFileEntry
{
    public required string Id { get; init; }

    public required string Path { get; init; }

    public ClientAssetKind Kind { get; init; }

    public ClientAssetPosition Position { get; init; }

    public int Order { get; init; }

    public string? Media { get; init; }

    public bool Defer { get; init; }

    public bool IsModule { get; init; }

    public bool Preload { get; init; }
}

/// <summary>A queued inline style or script body.</summary>
public sealed record ClientAssetInlineEntry
{
    public required string Id { get; init; }

    public required string Content { get; init; }

    public ClientAssetKind Kind { get; init; }

    public ClientAssetPosition Position { get; init; }

    public int Order { get; init; }
}

/// <summary>What the queue hands out for one position: the required packages and the entries taken.</summary>
public sealed record ClientAssetQueueSnapshot
{
    public IReadOnlyList<string> Packages { get; init; } = [];

    public IReadOnlyList<ClientAssetFileEntry> Files { get; init; } = [];

    public IReadOnlyList<ClientAssetInlineEntry> Inline { get; init; } = [];
}
