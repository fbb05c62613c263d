namespace Zenvavel.Platform.Features.Audit.Services;

/// <summary>
/// What is actually stored in the log table. <see cref="Stored"/> is the number of stored rows and <see cref="OldestUtc"/> is
/// <c>null</c> when there is nothing stored.
/// </summary>
public sealed record SystemLogStorageState(int Stored, DateTimeOffset? OldestUtc);
