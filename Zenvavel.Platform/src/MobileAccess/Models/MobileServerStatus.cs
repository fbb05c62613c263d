/*
 * Immutable positional record that bundles host and process facts with memory figures and a nested
 * storage record; only AvailableMemoryBytes is nullable, so it may be absent.
 */
namespace Zenvavel.Platform.Features.MobileAccess.Models;

public sealed record MobileServerStatus(
    string Description,
    string OperatingSystem,
    string OsArchitecture,
    string ProcessArchitecture,
    string Framework,
    string Environment,
    string TimeZone,
    int ProcessorCount,
    DateTimeOffset StartedAtUtc,
    long UptimeSeconds,
    long WorkingSetBytes,
    long ManagedHeapBytes,
    long? AvailableMemoryBytes,
    MobileStorageStatus Storage);
