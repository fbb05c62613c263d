/*
 * Immutable record of storage capacity in bytes: total, used and available.
 */
namespace Zenvavel.Platform.Features.MobileAccess.Models;

public sealed record MobileStorageStatus(long TotalBytes, long UsedBytes, long AvailableBytes);
