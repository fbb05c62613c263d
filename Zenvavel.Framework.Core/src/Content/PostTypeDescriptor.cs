namespace Zenvavel.Framework.Core.Content;

/// <summary>A kind of post (article, news, ...): its names, public routes, features and taxonomies.</summary>
public sealed record PostTypeDescriptor
{
    /// <summary>The stable key stored on posts.</summary>
    public required string SystemName { get; init; }

    public required string SingularDisplayName { get; init; }

    public required string PluralDisplayName { get; init; }

    /// <summary>The path single posts live under (relative, no surrounding slashes).</summary>
    public required string RoutePrefix { get; init; }

    /// <summary>The path of the type's archive (relative, no surrounding slashes).</summary>
    public required string ArchiveSlug { get; init; }

    public string? Description { get; init; }

    public string? Icon { get; init; }

    public int Order { get; init; }

    /// <summary>Whether visitors can see posts of this type at all.</summary>
    public bool IsPublic { get; init; } = true;

    public bool HasArchive { get; init; } = true;

    /// <summary>Whether editors can create and list posts of this type in the admin panel.</summary>
    public bool ShowInAdmin { get; init; } = true;

    public PostTypeFeatures Features { get; init; } = PostTypeFeatures.All;

    /// <summary>System names of the taxonomies posts of this type are filed under.</summary>
    public IReadOnlyList<string> Taxonomies { get; init; } = [];

    /// <summary>Whether every given feature is offered.</summary>
    public bool Supports(PostTypeFeatures feature) => (Features & feature) == feature;
}
