using System.Text.Json;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen that takes files in resumable chunks.</summary>
public interface IMobileUploadScreen : IMobileScreen
{
    Task<Result<MobileUploadSchema>> GetUploadSchemaAsync(IServiceProvider services, CancellationToken cancellationToken = default);

    Task<Result<MobileUploadTicket>> BeginUploadAsync(IServiceProvider services, string fileName, long totalBytes,
        string contentType, CancellationToken cancellationToken = default);

    /// <summary>Appends <paramref name="chunk"/> at <paramref name="offset"/>; an offset other than the bytes received fails with a code ending in <c>offset_mismatch</c>.</summary>
    Task<Result<MobileUploadProgress>> AppendChunkAsync(IServiceProvider services, string sessionId, long offset, Stream chunk,
        CancellationToken cancellationToken = default);

    Task<Result<MobileUploadProgress>> GetUploadStatusAsync(IServiceProvider services, string sessionId,
        CancellationToken cancellationToken = default);

    Task<Result<MobileUploadCompletion>> CompleteUploadAsync(IServiceProvider services, string sessionId, JsonElement metadata,
        CancellationToken cancellationToken = default);

    Task<Result> AbortUploadAsync(IServiceProvider services, string sessionId, CancellationToken cancellationToken = default);
}
