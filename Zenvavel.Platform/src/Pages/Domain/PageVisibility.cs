namespace Zenvavel.Platform.Features.Pages.Domain;

/// <summary>Who may read a published page.</summary>
public enum PageVisibility
{
    /// <summary>Readable by anyone, including visitors who are signed out.</summary>
    Public = 0,

    /// <summary>Readable once the correct password has been supplied.</summary>
    PasswordProtected = 1,

    /// <summary>Readable only by staff who hold the private-read permission.</summary>
    Private = 2,
}
