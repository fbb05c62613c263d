namespace Zenvavel.Platform.Features.Media;

/// <summary>Permission keys contributed by the media feature folder.</summary>
public static class MediaPermissions
{
    /// <summary>Permission category for media administration.</summary>
    public const string Category = "Content";

    /// <summary>Media listing and the shared picker.</summary>
    public const string View = "content.media.view";

    /// <summary>Upload, folder, rename, move and detail editing.</summary>
    public const string Manage = "content.media.manage";

    /// <summary>Permanent removal, which is the only step that takes a derivative with it.</summary>
    public const string Delete = "content.media.delete";
}
