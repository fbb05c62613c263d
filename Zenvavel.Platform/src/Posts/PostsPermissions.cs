namespace Zenvavel.Platform.Features.Posts;

/// <summary>Canonical names for the content shapes built in upstream.</summary>
public static class PostTypeNames
{
    /// <summary>
    /// These are stored and compared as literal names. Changing one orphans the content already
    /// saved under the old name.
    /// </summary>
    public const string Article = "article";
    public const string News = "news";
    public const string Blog = "blog";
}

/// <summary>Permission keys contributed by the Posts feature folder.</summary>
public static class PostsPermissions
{
    /// <summary>Permission category for Posts administration.</summary>
    public const string Category = "Content";

    /// <summary>Listing and reading post administration data.</summary>
    public const string View = "content.posts.view";

    /// <summary>Creating and editing drafts, language variants and template selection.</summary>
    public const string Manage = "content.posts.manage";

    /// <summary>Taking a post to, or off, public visibility.</summary>
    public const string Publish = "content.posts.publish";

    /// <summary>Reading another account's drafts and pending versions.</summary>
    public const string ReadPrivate = "content.posts.read_private";

    /// <summary>Reassigning a post to a different account.</summary>
    public const string AssignAuthor = "content.posts.assign_author";

    /// <summary>Permanent removal, distinct from trashing.</summary>
    public const string Delete = "content.posts.delete";

    /// <summary>Approving, unapproving and deleting discussion comments.</summary>
    public const string ModerateComments = "content.comments.moderate";

    /// <summary>Enabling comments site-wide and per post.</summary>
    public const string ManageCommentSettings = "content.comments.settings";
}
