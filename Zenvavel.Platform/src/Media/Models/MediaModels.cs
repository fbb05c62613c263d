namespace Zenvavel.Platform.Features.Media.Models;

/// <summary>Folder node.</summary>
public sealed record MediaFolderItem(
    Guid Id,
    Guid? ParentId,
    string Name,
    int ChildCount,
    int FileCount);

/// <summary>One file row.</summary>
public sealed record MediaFileItem(
    Guid Id,
    Guid? FolderId,
    string FileName,
    string ContentType,
    long SizeBytes,
    int? Width,
    int? Height,
    string? ContentHash,
    string? AltText,
    string? Title,
    string? Caption,
    string? Description,
    DateTimeOffset CreatedOnUtc,
    DateTimeOffset? ModifiedOnUtc,
    bool IsDeleted);

/// <summary>
/// Browse request: folder, search, kind, sort, paging and trash view.
/// </summary>
public sealed record MediaBrowseQuery(
    Guid? FolderId,
    string? Search,
    string? Kind,
    string Sort,
    bool Descending = true,
    int Page = 1,
    int PageSize = 60,
    bool Trash = false);
