namespace Zenvavel.Framework.Web.Storage;

/// <summary>
/// Metadata a host page supplies when beginning an upload. <see cref="Container"/>
/// is a logical storage folder (e.g. <c>posts</c>), never a filesystem path.
/// </summary>
public sealed class BeginUploadModel
{
    /// <summary>Logical storage container (folder) the finished file will land in, e.g. <c>posts</c>.</summary>
    public string Container { get; set; } = string.Empty;

    /// <summary>Original client file name (e.g. <c>photo.jpg</c>).</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Declared MIME content type (e.g. <c>image/jpeg</c>).</summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>The file's total size in bytes, as declared by the client.</summary>
    public long TotalSizeBytes { get; set; }
}
