namespace Zenvavel.Framework.Core.Storage;

/// <summary>A file to store with the active provider.</summary>
public sealed record FileSaveRequest
{
    /// <summary>The top folder of the key, e.g. "media" or "forms".</summary>
    public required string Container { get; init; }

    public required string FileName { get; init; }

    public required Stream Content { get; init; }

    public string? ContentType { get; init; }

    /// <summary>Zero or less uses the configured upload limit.</summary>
    public long MaxSizeBytes { get; init; }

    /// <summary>Empty accepts any type.</summary>
    public IReadOnlyList<string> AllowedContentTypes { get; init; } = [];

    /// <summary>Builds the object key; null stores under container/year/month/hash.</summary>
    public Func<StorageKeyContext, string>? KeyFactory { get; init; }
}

/// <summary>What a key factory knows about the file being stored.</summary>
public sealed record StorageKeyContext(string Container, string FileName, string Extension, string Sha256, long SizeBytes, string ContentType, DateTimeOffset Now);

/// <summary>A stored file: the provider it lives with, its key, and what it holds.</summary>
public sealed record StoredFileInfo(string ProviderId, string Key, long SizeBytes, string ContentType, string Sha256);

/// <summary>How a stored file is handed to a browser: streamed through the site, or by redirect to a signed URL.</summary>
public sealed record FileDownloadTicket
{
    private FileDownloadTicket(Uri? redirectUrl) => RedirectUrl = redirectUrl;

    /// <summary>The site streams the file itself.</summary>
    public static FileDownloadTicket Stream { get; } = new((Uri?)null);

    public static FileDownloadTicket Redirect(Uri url) => new(url ?? throw new ArgumentNullException(nameof(url)));

    /// <summary>Where to send the browser; null when the site streams the file.</summary>
    public Uri? RedirectUrl { get; }
}
