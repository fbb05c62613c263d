namespace Zenvavel.Platform.Features.PageBuilder;

/// <summary>Permission keys contributed by the pagebuilder feature folder.</summary>
public static class PageBuilderPermissions
{
    /// <summary>Exercises the page builder.</summary>
    public const string Manage = "admin.page_builder.manage";

    /// <summary>Chooses Raw HTML authoring when a page or template is saved.</summary>
    public const string RawHtml = "admin.page_builder.raw_html";
}
