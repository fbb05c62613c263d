namespace Zenvavel.Platform.Features.PageBuilder.Models;

/// <summary>One row in the version list.</summary>
public sealed record PageVersionListItem(
    Guid Id,
    int VersionNumber,
    string Status,
    DateTimeOffset CreatedOnUtc,
    bool IsCurrentDraft,
    bool IsCurrentPublished);
