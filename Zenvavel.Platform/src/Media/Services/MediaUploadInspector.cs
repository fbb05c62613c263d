/*
 * Adapts the media service's upload checks to the IUploadInspector contract. The allowed types and
 * the size limit come from MediaService, and InspectAsync hands the upload to the service and
 * repackages its result.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Platform.Features.Media.Services;

internal sealed class MediaUploadInspector(MediaService media) : IUploadInspector
{
    private readonly MediaService mediaService = media;

    public IReadOnlyDictionary<string, string> AllowedTypes { get; } = MediaService.AllowedContentTypes;

    public long MaxFileSizeBytes => mediaService.Options.MaxFileSizeBytes;

    public async Task<Result<UploadInspection>> InspectAsync(
        string? fileName,
        long length,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        var inspection = await mediaService.InspectAsync(fileName, length, content, cancellationToken).ConfigureAwait(false);
        // A failed inspection passes its error through unchanged. On success, only the content
        // type, length, width and height are copied into the UploadInspection.
        return inspection.IsFailure
            ? Result.Failure<UploadInspection>(inspection.Error)
            : Result.Success(new UploadInspection(inspection.Value.ContentType, inspection.Value.Length, inspection.Value.Width, inspection.Value.Height));
    }
}
