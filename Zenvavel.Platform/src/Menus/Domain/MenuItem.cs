using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Navigation;

namespace Zenvavel.Platform.Features.Menus.Domain;

/// <summary>One menu element; elements nest through ParentId.</summary>
public sealed class MenuItem : Entity, IAuditable, ISiteScoped
{
    /// <summary>The <c>SourceType</c> a Custom link element stores — no entity behind it.</summary>
    public const string CustomSource = "custom";

    /// <summary>
    /// The owning Menu; every element of one tree shares it, nested or not.
    /// </summary>
    public Guid MenuId { get; set; }

    /// <summary>Null for a top-level element; the place the element holds is Parent plus Order.</summary>
    public Guid? ParentId { get; set; }

    /// <summary>The Nav source key this element points at, or Custom.</summary>
    public string SourceType { get; set; } = CustomSource;

    /// <summary>The pointer at the specific entity's Guid. Null for Custom elements.</summary>
    public Guid? ObjectId { get; set; }

    /// <summary>Link target: empty for the same tab, <c>_blank</c> for a new one, or any other target.</summary>
    public string? Target { get; set; }

    /// <summary>Extra CSS classes for the rendered element.</summary>
    public string? CssClasses { get; set; }

    /// <summary>The optional <c>rel</c> attribute.</summary>
    public string? Rel { get; set; }

    /// <summary>The optional icon key rendered ahead of the text.</summary>
    public string? Icon { get; set; }

    /// <summary>True opens the element as a mega-menu region.</summary>
    public bool IsMegaMenu { get; set; }

    /// <summary>How the mega panel shows itself.</summary>
    public NavMegaKind MegaKind { get; set; }

    /// <summary>The grid width of the opened panel; three by default.</summary>
    public int MegaColumns { get; set; } = 3;

    /// <summary>The library block one mega-menu element shows, picked from the block list.</summary>
    public Guid? MegaBlockId { get; set; }

    /// <summary>Sibling order under Parent (null meaning the top level).</summary>
    public int Order { get; set; }

    /// <summary>Per-culture translations.</summary>
    public ICollection<MenuItemTranslation> Translations { get; set; } = new List<MenuItemTranslation>();

    /// <inheritdoc />
    public DateTimeOffset CreatedOnUtc { get; set; }
    /// <inheritdoc />
    public Guid? CreatedById { get; set; }
    /// <inheritdoc />
    public DateTimeOffset? ModifiedOnUtc { get; set; }
    /// <inheritdoc />
    public Guid? ModifiedById { get; set; }
}
