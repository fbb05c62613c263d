/*
 * Request payloads the media feature receives to create, rename and move folders, edit file
 * metadata, and bulk move or delete files.
 */
namespace Zenvavel.Platform.Features.Media.Models;

public sealed record CreateMediaFolderRequest(string Name, Guid? ParentId);

public sealed record RenameMediaFolderRequest(string Name);

public sealed record MoveMediaFolderRequest(Guid? ParentId);

/// <summary>
/// FolderId is carried here, so one update can change a file's folder along with its text.
/// </summary>
public sealed record UpdateMediaFileRequest(
    string FileName,
    Guid? FolderId,
    string? Title,
    string? AltText,
    string? Caption,
    string? Description);

/// <summary>Bulk move/delete (ids are media file ids).</summary>
public sealed record MediaBulkRequest(
    IReadOnlyList<Guid> Ids,
    Guid? FolderId = null);
