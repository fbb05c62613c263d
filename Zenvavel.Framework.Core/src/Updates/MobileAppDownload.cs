namespace Zenvavel.Framework.Core.Updates;

/// <summary>A mobile app build the update service offers for download.</summary>
public sealed record MobileAppDownload(string Key, string Name, string Platform, string? Version, long? FileSizeBytes);
