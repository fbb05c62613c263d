namespace Zenvavel.Framework.Core.Backups;

/// <summary>An archive found at a remote destination.</summary>
public sealed record StoredBackupFile(string Reference, string FileName, long Size, DateTime LastModifiedUtc);

/// <summary>An archive in the site's own backup folder.</summary>
public sealed record LocalBackupFile(string FileName, string FullPath, long Size, DateTime CreatedAtUtc);
