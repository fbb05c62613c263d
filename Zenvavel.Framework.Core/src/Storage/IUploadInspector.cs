using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Storage;

/// <summary>Checks an upload's real type and size before it is kept.</summary>
public interface IUploadInspector
{
    /// <summary>Allowed extensions (with the dot) and their content types.</summary>
    IReadOnlyDictionary<string, string> AllowedTypes { get; }

    long MaxFileSizeBytes { get; }

    Task<Result<UploadInspection>> InspectAsync(string? fileName, long length, Stream content, CancellationToken cancellationToken = default);
}

/// <summary>What inspection found: the detected type, the size and, for images, the dimensions.</summary>
public sealed record UploadInspection(string ContentType, long Length, int? Width, int? Height);
