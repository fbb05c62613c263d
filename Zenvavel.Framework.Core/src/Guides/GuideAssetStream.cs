namespace Zenvavel.Framework.Core.Guides;

/// <summary>A guide asset response; disposing it releases the content and its transport.</summary>
public sealed class GuideAssetStream : IAsyncDisposable
{
    public int StatusCode { get; init; }

    public string? ContentType { get; init; }

    public long? ContentLength { get; init; }

    public string? ETag { get; init; }

    public string? ContentRange { get; init; }

    public bool AcceptsRanges { get; init; }

    public Stream? Content { get; init; }

    /// <summary>What carried the content (e.g. the HTTP response), disposed with it.</summary>
    public IDisposable? Transport { get; init; }

    public async ValueTask DisposeAsync()
    {
        if (Content is not null)
        {
            await Content.DisposeAsync().ConfigureAwait(false);
        }
        Transport?.Dispose();
    }
}
