using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Content.Domain;

/// <summary>
/// One URL segment of a content entity. Rows are derived (materialised from
/// the entity's <see cref="ContentSlug"/>) and resolved in a single indexed
/// query by the front-page router.
/// </summary>
public sealed class ContentRoute : Entity, ISiteScoped
{
    /// <summary>Normalised ('fa-ir'/'en') at write time, so resolution can match the same way it normalises requests.</summary>
    public required string Culture { get; set; }

    /// <summary>Percent-encoded URL segment. May contain '/'.</summary>
    public required string Slug { get; set; }

    /// <summary>Logical type name, e.g. <c>page</c>.</summary>
    public required string EntityType { get; set; }

    /// <summary>
    /// Paired with EntityType; the id alone does not say which table it points into.
    /// </summary>
    public Guid EntityId { get; set; }

    /// <summary>
    /// Inactive rows keep their slug but are outside the unique index, so an old slug can stay
    /// after the entity moves.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
