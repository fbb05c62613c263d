namespace Zenvavel.Platform.Features.Media.Services;

/// <summary>
/// State for the media library: the roots already initialized and a serialization gate.
/// </summary>
public sealed class MediaLibraryState
{
    /// <summary>
    /// Root paths compare case-insensitively, so two spellings of one root are recorded once.
    /// </summary>
    internal HashSet<string> InitializedRoots { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One permit: whoever holds it runs alone.
    /// </summary>
    public SemaphoreSlim Gate { get; } = new(1, 1);
}
