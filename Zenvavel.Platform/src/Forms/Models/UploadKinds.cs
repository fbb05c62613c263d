namespace Zenvavel.Platform.Features.Forms.Models;

/// <summary>
/// The upload category a content type falls in, one of <see cref="FormFieldTypes.UploadKinds"/>:
/// images and videos by their media type, everything else a document.
/// </summary>
public static class UploadKinds
{
    public static string Of(string? contentType)
    {
        if (contentType is not null && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return "image";
        }

        return contentType is not null && contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
            ? "video"
            : "document";
    }
}
