/*
 * Backs up the uploaded media store as one archive root named "storage", taken from the configured
 * file-system storage root. Estimating, capturing and restoring all come from the file-set base
 * class, which only needs the root list that GetRoots returns.
 */
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Infrastructure.Storage;

namespace Zenvavel.Framework.Infrastructure.Backups.Sources;

/// <summary>
/// The uploaded media store: everything under the file-system storage root.
/// </summary>
public sealed class MediaBackupSource : FileSetBackupSource
{
    private readonly IOptions<FileSystemStorageOptions> storage;

    /// <summary>Initializes a new instance of the <see cref="MediaBackupSource"/> class.</summary>
    public MediaBackupSource(IOptions<FileSystemStorageOptions> storage) => this.storage = storage;

    /// <inheritdoc/>
    public override BackupSourceDescriptor Descriptor { get; } = new()
    {
        Id = "media",
        Title = "رسانه‌ها و فایل‌ها",
        Description = "کتابخانهٔ رسانه و همهٔ فایل‌های آپلودشدهٔ سایت.",
        Icon = "bi-images",
        Order = 20,
        IncludedByDefault = false,
        IncludedInFull = true,
        Sensitive = true
    };

    /// <inheritdoc/>
    protected override string UnavailableMessage => "مسیر ذخیره‌سازی فایل‌ها پیکربندی نشده است.";

    /// <inheritdoc/>
    protected override IReadOnlyList<BackupRootSet> GetRoots()
    {
        string root = storage.Value.RootPath;
        // A blank path yields no roots, which the base class turns into a source-unavailable
        // failure carrying this class's message; a relative path is resolved against the process's
        // current directory, not the content root.
        return string.IsNullOrWhiteSpace(root)
            ? Array.Empty<BackupRootSet>()
            : [new BackupRootSet("storage", Path.GetFullPath(root))];
    }
}
