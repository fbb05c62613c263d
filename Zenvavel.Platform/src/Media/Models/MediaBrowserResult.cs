using Zenvavel.Platform.Features.Media.Domain;

namespace Zenvavel.Platform.Features.Media.Models;

/// <summary>Gallery app listing result (paged files with folder path).</summary>
public sealed record MediaBrowserResult(
    IReadOnlyList<MediaFolderItem> Folders,
    IReadOnlyList<MediaFolderItem> Breadcrumbs,
    IReadOnlyList<MediaFileItem> Files,
    int Page,
    int PageSize,
    int TotalItems,
    int TotalPages);
