using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Content.Domain;

/// <summary>
/// Site-scoped assignment of a shared taxonomy term to an entity (a page, a post,
/// ...). Many-to-many by design: Utilities discovers an entity's current terms
/// with one <c>Where(TermId == term &amp;&amp; EntityType == type &amp;&amp; EntityId == id)</c>.
/// Filtered to the taxonomy shared pool by this entity's configuration.
/// </summary>
[SiteSharedPool("taxonomy")]
public sealed class ContentTermRelation : ISiteScoped
{
    /// <summary>
    /// Together with EntityType and EntityId this names one assignment; no key is declared in this
    /// class.
    /// </summary>
    public Guid TermId { get; set; }

    public required string EntityType { get; set; }

    public Guid EntityId { get; set; }
}
