using Microsoft.AspNetCore.StaticFiles;

namespace Zenvavel.Framework.Core.Storage;

/// <summary>
/// A container whose files anyone may read by content hash: the key is
/// <c>{container}/{sha256}{extension}</c>, so a file's address changes whenever its content does.
/// </summary>
public sealed record PublicFileContainer(string Name)
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>The object key for a file of this container with the given hash and name.</summary>
    public string KeyFor(string sha256, string name)
    {
        string extension = Path.GetExtension(name);
        extension = extension.Length is > 1 and <= 12 && extension.Skip(1).All(char.IsAsciiLetterOrDigit)
            ? extension.ToLowerInvariant()
            : string.Empty;
        return $"{Name.Trim('/').ToLowerInvariant()}/{sha256.ToLowerInvariant()}{extension}";
    }

    /// <summary>The content type served for a file name; unknown extensions are binary.</summary>
    public string ContentType(string name)
        => ContentTypes.TryGetContentType(name, out var contentType) ? contentType : "application/octet-stream";
}

public interface IPublicFileContainerProvider
{
    IEnumerable<PublicFileContainer> GetContainers();
}

public interface IPublicFileContainerRegistry
{
    IReadOnlyCollection<PublicFileContainer> All { get; }

    PublicFileContainer? Find(string? name);
}
