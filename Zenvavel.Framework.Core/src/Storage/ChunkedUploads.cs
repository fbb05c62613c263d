using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Storage;

/// <summary>Starts a resumable upload.</summary>
public sealed record ChunkedUploadRequest
{
    public required string Container { get; init; }

    public required string FileName { get; init; }

    public long TotalSizeBytes { get; init; }

    public string? ContentType { get; init; }

    /// <summary>The identity the session is bound to; only it may continue the upload.</summary>
    public required string OwnerKey { get; init; }

    public IReadOnlyList<string> AllowedContentTypes { get; init; } = [];
}

/// <summary>Where a resumable upload stands.</summary>
public sealed record ChunkedUploadSession(Guid Id, string FileName, string ContentType, long TotalSizeBytes, long ReceivedBytes, DateTimeOffset ExpiresOnUtc)
{
    public bool IsComplete => ReceivedBytes >= TotalSizeBytes;
}

/// <summary>The bytes of a completed upload; disposing it closes the stream and discards the session.</summary>
public sealed class ChunkedUploadContent(ChunkedUploadSession session, Stream content, Func<ValueTask> release) : IAsyncDisposable
{
    public ChunkedUploadSession Session { get; } = session;

    public Stream Content { get; } = content;

    public async ValueTask DisposeAsync()
    {
        await Content.DisposeAsync().ConfigureAwait(false);
        await release().ConfigureAwait(false);
    }
}

/// <summary>Stages resumable uploads until they are complete, then stores them.</summary>
public interface IChunkedUploadStore
{
    Task<Result<ChunkedUploadSession>> BeginAsync(ChunkedUploadRequest request, CancellationToken cancellationToken = default);

    Task<Result<ChunkedUploadSession>> GetAsync(Guid sessionId, string ownerKey, CancellationToken cancellationToken = default);

    /// <summary>Appends a chunk that must start at the bytes received so far.</summary>
    Task<Result<ChunkedUploadSession>> AppendAsync(Guid sessionId, string ownerKey, long offset, Stream content, CancellationToken cancellationToken = default);

    /// <summary>Stores the completed upload with the file store and ends the session.</summary>
    Task<Result<StoredFileInfo>> CompleteAsync(Guid sessionId, string ownerKey, CancellationToken cancellationToken = default);

    /// <summary>Hands the completed bytes to the caller instead of the file store.</summary>
    Task<Result<ChunkedUploadContent>> OpenCompletedAsync(Guid sessionId, string ownerKey, CancellationToken cancellationToken = default);

    Task<Result> AbandonAsync(Guid sessionId, string ownerKey, CancellationToken cancellationToken = default);

    /// <summary>Removes expired sessions; the value is how many.</summary>
    Task<int> PurgeExpiredAsync(CancellationToken cancellationToken = default);
}

/// <summary>Who may upload into a container, how much, and of which types.</summary>
public sealed record ChunkedUploadPolicy
{
    public required string Container { get; init; }

    /// <summary>Zero or less sets no limit of its own.</summary>
    public long MaxSizeBytes { get; init; }

    public IReadOnlyList<string> AllowedContentTypes { get; init; } = [];

    /// <summary>Signed-in users need this permission; null or empty lets any of them upload.</summary>
    public string? RequiredPermission { get; init; }

    /// <summary>Visitors without an account may upload.</summary>
    public bool AllowAnonymous { get; init; }
}

/// <summary>Declares containers that accept chunked uploads.</summary>
public interface IChunkedUploadPolicyProvider
{
    IEnumerable<ChunkedUploadPolicy> GetPolicies();
}

public interface IChunkedUploadPolicyRegistry
{
    IReadOnlyCollection<ChunkedUploadPolicy> All { get; }

    ChunkedUploadPolicy? Find(string container);
}
