namespace Zenvavel.Platform.Features.Audit.Api;

/// <summary>
/// Projected activity-log row — timestamps carry their <see cref="DateTimeOffset.Offset"/>.
/// </summary>
public sealed record ActivityApiItem(
    Guid Id,
    DateTimeOffset CreatedOnUtc,
    string? Action,
    string? TargetType,
    string? TargetId,
    string? Comment,
    string? UserName,
    string? IpAddress);

/// <summary>One page of the activity log plus the Action values for filtering.</summary>
public sealed record ActivityApiPage(
    IReadOnlyList<ActivityApiItem> Items,
    IReadOnlyList<string> Actions);

/// <summary>Projected entity-change-log row.</summary>
public sealed record EntityChangeApiItem(
    Guid Id,
    DateTimeOffset CreatedOnUtc,
    string? EntityType,
    string? EntityId,
    string? Action,
    string? Origin,
    string? Changes,
    string? UserName,
    string? IpAddress);

/// <summary>One page of the entity change log plus its entity types and actions for filtering.</summary>
public sealed record EntityChangeApiPage(
    IReadOnlyList<EntityChangeApiItem> Items,
    IReadOnlyList<string> EntityTypes,
    IReadOnlyList<string> Actions);
