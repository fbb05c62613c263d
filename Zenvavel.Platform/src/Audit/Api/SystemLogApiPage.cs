/*
 * Bundles one page of log items with per-level counts and the list of category names.
 */
namespace Zenvavel.Platform.Features.Audit.Api;

public sealed record SystemLogApiPage(
    IReadOnlyList<SystemLogApiItem> Items,
    IReadOnlyDictionary<int, int> LevelCounts,
    IReadOnlyList<string> Categories);
