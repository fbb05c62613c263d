namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>The builder's save payload — the whole tree, with the culture it was edited in.</summary>
public sealed class MenuTreeSaveRequest
{
    /// <summary>
    /// The culture the labels and other text in Items were edited in; null when the payload names
    /// none.
    /// </summary>
    public string? Culture { get; set; }
    public List<MenuTreeNodeInput> Items { get; set; } = new();
}

/// <summary>One element in the saved tree. Entity-backed elements carry source type and object
/// id; Custom elements carry their own link.</summary>
public sealed class MenuTreeNodeInput
{
    /// <summary>The element's id, null for one added in this session but not yet saved.</summary>
    public Guid? Id { get; set; }

    /// <summary>
    /// Together with ObjectId, points at an entity; a Custom element leaves ObjectId null and
    /// carries Url instead.
    /// </summary>
    public string? SourceType { get; set; }
    public Guid? ObjectId { get; set; }

    // The popover's editor.
    public string? Label { get; set; }
    public string? Url { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public bool NewTab { get; set; }
    public string? CssClasses { get; set; }
    public string? Rel { get; set; }
    public string? Icon { get; set; }
    public bool IsMega { get; set; }
    /// <summary>
    /// Integer form of MenuItem.MegaKind, an NavMegaKind value.
    /// </summary>
    public int MegaKind { get; set; }
    public int MegaColumns { get; set; }
    public Guid? MegaBlockId { get; set; }

    /// <summary>
    /// The nesting here gives each saved element its parent, and list position gives its sibling
    /// order.
    /// </summary>
    public List<MenuTreeNodeInput> Children { get; set; } = new();
}
