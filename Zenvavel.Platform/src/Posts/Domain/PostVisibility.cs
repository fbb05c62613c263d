namespace Zenvavel.Platform.Features.Posts.Domain;

/// <summary>Who may read a published post.</summary>
public enum PostVisibility
{
    /// <summary>Readable by anyone, including visitors who are signed out.</summary>
    Public = 0,

    /// <summary>Readable once the correct password has been supplied.</summary>
    PasswordProtected = 1,

    /// <summary>Readable only by staff who hold the private-read permission.</summary>
    Private = 2,
}
