using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Platform.Features.Installer.Services;

/// <summary>یک بسته بازگردانی در حال انتظار روی دیسک.</summary>
public sealed record RestorePayload(string ArchivePath, BackupManifest Manifest)
{
    /// <summary>آیا بسته رمزدار است (نیازمند گذرواژه)؟</summary>
    public bool IsEncrypted => Manifest.IsEncrypted;

    /// <summary>عنوان بخش‌های قابل بازگردانی.</summary>
    public IReadOnlyList<string> SegmentTitles =>
        [.. Manifest.Segments.Where(segment =>
                segment.Id is not "application" and not "nested-payload")
            .Select(segment => segment.Title)];
}
