namespace Zenvavel.Platform.Features.Pages;

/// <summary>Permission keys contributed by the Pages feature folder.</summary>
public static class PagesPermissions
{
    /// <summary>Permission category for Pages administration.</summary>
    public const string Category = "Content";

    /// <summary>Listing and reading page administration data.</summary>
    public const string View = "content.pages.view";

    /// <summary>Creating and editing drafts, language variants and template selection.</summary>
    public const string Manage = "content.pages.manage";

    /// <summary>Taking a page to, or off, public visibility.</summary>
    public const string Publish = "content.pages.publish";

    /// <summary>Reading another account's drafts and pending versions, plus deletion.</summary>
    public const string ReadPrivate = "content.pages.read_private";

    /// <summary>Reassigning a page to a different account.</summary>
    public const string AssignAuthor = "content.pages.assign_author";

    /// <summary>Permanent removal, distinct from archiving.</summary>
    public const string Delete = "content.pages.delete";

    /// <summary>Saving page-scoped scripts. These run with the rendering site's privileges.</summary>
    public const string CustomJs = "content.pages.custom_js";
}
