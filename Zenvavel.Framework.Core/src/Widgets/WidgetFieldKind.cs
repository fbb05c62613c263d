namespace Zenvavel.Framework.Core.Widgets;

/// <summary>
/// The editor control for a widget setting. The builder receives the camel-cased member name, so
/// each control has exactly one member.
/// </summary>
public enum WidgetFieldKind
{
    /// <summary>Inferred from the property's type and name.</summary>
    Auto,
    Text,
    MultilineText,
    Number,
    Boolean,
    /// <summary>One of fixed options ("value:label|value:label").</summary>
    Select,
    /// <summary>Sanitized rich text.</summary>
    RichText,
    RawHtml,
    Url,
    Icon,
    MediaSelect,
    MediaMany,
    MenuSelect,
    FormSelect,
    PostType,
    SelectPost,
    CategoryTerm,
    TagTerm,
    PostAuthor,
    PageSelectMany,
    /// <summary>A list of items, each edited with the item type's own fields.</summary>
    Repeater,
    /// <summary>An item from the custom lookup named by the field's source.</summary>
    EntityPicker,
    /// <summary>A file (a video, say) from the custom lookup named by the field's source.</summary>
    File,
    /// <summary>A saved block from the custom lookup named by the field's source.</summary>
    Block,
    SocialNetworks,
}
