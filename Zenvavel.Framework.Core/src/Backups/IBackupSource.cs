using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Backups;

/// <summary>A part of the site that can be captured into an archive and restored from it.</summary>
public interface IBackupSource
{
    BackupSourceDescriptor Descriptor { get; }

    /// <summary>Whether the source can be backed up on this server; the failure says why not.</summary>
    Task<Result> CheckAvailabilityAsync(CancellationToken cancellationToken);

    Task<BackupSourceEstimate> EstimateAsync(IReadOnlyDictionary<string, string?> options, CancellationToken cancellationToken);

    Task<IReadOnlyList<BackupSelectableItem>> GetSelectableItemsAsync(CancellationToken cancellationToken);

    Task<Result> CaptureAsync(IBackupWriteContext context, CancellationToken cancellationToken);

    Task<Result> RestoreAsync(IBackupReadContext context, CancellationToken cancellationToken);
}

/// <summary>Offers backup sources to the registry.</summary>
public interface IBackupSourceProvider
{
    IEnumerable<IBackupSource> GetSources();
}

/// <summary>Every backup source of the site.</summary>
public interface IBackupSourceRegistry
{
    IReadOnlyList<IBackupSource> All { get; }

    IBackupSource? Find(string id);
}
