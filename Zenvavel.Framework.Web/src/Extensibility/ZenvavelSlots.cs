/*
 * String names for extension points, grouped by their first dotted segment: layout for the page
 * shell, content for a single item's title, body, metadata and comments, and admin for the back
 * office. Each value is a plain string, so code that compares against a literal must match it
 * exactly.
 */
namespace Zenvavel.Framework.Web.Extensibility;

public static class ZenvavelSlots
{
    /// <summary>
    /// Layout slots come in before, after, start and end forms, each naming a place relative to one
    /// element.
    /// </summary>
    public const string HeadStart = "layout.head.start";
    public const string HeadEnd = "layout.head.end";
    public const string BodyStart = "layout.body.start";
    public const string BodyEnd = "layout.body.end";
    public const string HeaderBefore = "layout.header.before";
    public const string HeaderEnd = "layout.header.end";
    public const string HeaderAfter = "layout.header.after";
    public const string ContentBefore = "layout.content.before";
    public const string ContentAfter = "layout.content.after";
    public const string FooterBefore = "layout.footer.before";
    public const string FooterEnd = "layout.footer.end";
    public const string ContentTitleAfter = "content.title.after";
    public const string ContentBodyBefore = "content.body.before";
    public const string ContentBodyAfter = "content.body.after";
    public const string ContentMetaAfter = "content.meta.after";
    public const string ContentCommentsBefore = "content.comments.before";
    public const string ContentCommentsAfter = "content.comments.after";
    public const string AdminTopbarEnd = "admin.topbar.end";
    public const string AdminSidebarEnd = "admin.sidebar.end";
    public const string AdminDashboard = "admin.dashboard";
    public const string AdminPageActions = "admin.page.actions";
}
