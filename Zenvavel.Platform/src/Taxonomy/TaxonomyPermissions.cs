namespace Zenvavel.Platform.Features.Taxonomy;

/// <summary>Permission keys contributed by the categories feature folder.</summary>
public static class TaxonomyPermissions
{
    /// <summary>Permission category for taxonomy administration.</summary>
    public const string Category = "Content";

    /// <summary>Listing and reading taxonomy administration data.</summary>
    public const string View = "content.taxonomy.view";

    /// <summary>Creating, editing and removing terms.</summary>
    public const string Manage = "content.taxonomy.manage";
}
