using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Pages.Domain;

/// <summary>
/// One entry of a page's metadata.
/// An entry is either page-level (<see cref="PageTranslationId"/> null) or translation-specific.
/// - <see cref="Key"/> identifies a single metadata entry.
/// - <see cref="ValueJson"/> stores the JSON-serialized value.
/// </summary>
public sealed class PageMetadata : Entity, ISiteScoped
{
    /// <summary>
    /// Always set; an entry stays tied to its page even when it also names a translation.
    /// </summary>
    public Guid PageId { get; set; }

    /// <summary>Null = a page-level entry; otherwise a translation-specific entry.</summary>
    public Guid? PageTranslationId { get; set; }

    /// <summary>"theme" or "module:&lt;name&gt;".</summary>
    public required string Owner { get; set; }

    /// <summary>Metadata key.</summary>
    public required string Key { get; set; }

    /// <summary>JSON-encoded value.</summary>
    public required string ValueJson { get; set; }

    /// <summary>True when the entry is protected.</summary>
    public bool IsProtected { get; set; }
}
