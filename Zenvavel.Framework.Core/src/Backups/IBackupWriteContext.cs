namespace Zenvavel.Framework.Core.Backups;

/// <summary>One source's segment of an archive being written.</summary>
public interface IBackupWriteContext
{
    IReadOnlyDictionary<string, string?> Options { get; }

    IBackupProgress Progress { get; }

    /// <summary>Adds a file from disk under <paramref name="entryName"/>.</summary>
    Task AddFileAsync(string entryName, string filePath, CancellationToken cancellationToken);

    /// <summary>Opens a new entry to write; the entry is complete when the stream is disposed.</summary>
    Task<Stream> OpenWriteAsync(string entryName, CancellationToken cancellationToken);

    void SetItemCount(long count);

    void SetMetadata(string key, string value);
}

/// <summary>One source's segment of an archive being restored.</summary>
public interface IBackupReadContext
{
    IReadOnlyDictionary<string, string?> Options { get; }

    /// <summary>What the source recorded when the segment was written.</summary>
    IReadOnlyDictionary<string, string?> Metadata { get; }

    IReadOnlyList<string> Entries { get; }

    IBackupProgress Progress { get; }

    bool HasEntry(string entryName);

    Task<Stream> OpenReadAsync(string entryName, CancellationToken cancellationToken);
}
