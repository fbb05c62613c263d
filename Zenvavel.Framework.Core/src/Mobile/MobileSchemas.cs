namespace Zenvavel.Framework.Core.Mobile;

/// <summary>How the app draws a collection screen.</summary>
public sealed record MobileCollectionSchema
{
    /// <summary>The ways the app may add a row; emptied for a user who may not write.</summary>
    public IReadOnlyList<MobileCreateOption> CreateOptions { get; init; } = [];

    public MobileCollectionRow Row { get; init; } = new();
}

/// <summary>A way to add a row to a collection.</summary>
public sealed record MobileCreateOption
{
    /// <summary>The row is created by uploading a file (the screen must offer uploads).</summary>
    public bool Upload { get; init; }
}

/// <summary>How one row of a collection is drawn.</summary>
public sealed record MobileCollectionRow
{
    /// <summary>The row field naming media the app can play (the screen must serve media); null when rows play nothing.</summary>
    public string? Playable { get; init; }
}

/// <summary>How the app draws a record's form.</summary>
public sealed record MobileRecordSchema;

/// <summary>How the app draws a thread.</summary>
public sealed record MobileThreadSchema
{
    public MobileThreadComposer Composer { get; init; } = new();
}

/// <summary>The thread's reply box.</summary>
public sealed record MobileThreadComposer
{
    public bool CanSend { get; init; }

    /// <summary>Why sending is off, shown in place of the box.</summary>
    public string? DisabledReason { get; init; }
}
