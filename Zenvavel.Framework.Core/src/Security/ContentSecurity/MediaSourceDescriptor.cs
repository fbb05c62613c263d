namespace Zenvavel.Framework.Core.Security.ContentSecurity;

/// <summary>Outside origins a feature loads media, frames or connections from, allowed in the content security policy.</summary>
public sealed class MediaSourceDescriptor
{
    /// <summary>Who declares them; named in the error for a malformed origin.</summary>
    public required string Name { get; init; }

    public IReadOnlyList<string> MediaOrigins { get; init; } = [];

    public IReadOnlyList<string> FrameOrigins { get; init; } = [];

    public IReadOnlyList<string> ConnectOrigins { get; init; } = [];
}
