/*
 * A translatable text entry: a key within a group, optional default text and description, two
 * tracking fields and the per-culture values that belong to it.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Localization.Domain;

[AuditedEntity]
public sealed class TranslationString : Entity, IAuditable
{
    public required string Key { get; set; }

    public string? DefaultText { get; set; }

    public string? Description { get; set; }

    public required string Group { get; set; }

    public bool IsDeclared { get; set; }

    public DateTimeOffset? LastSeenOnUtc { get; set; }

    /// <summary>
    /// Starts as an empty collection, so a newly created instance never has a null collection here.
    /// </summary>
    public ICollection<TranslationValue> Values { get; set; } = [];

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }
}
