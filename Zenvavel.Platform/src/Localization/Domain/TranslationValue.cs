/*
 * One culture's text for a single TranslationString, linked through TranslationStringId.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Localization.Domain;

[AuditedEntity]
public sealed class TranslationValue : Entity, IAuditable
{
    public Guid TranslationStringId { get; set; }

    /// <summary>
    /// This may be null when the related string was not loaded, even though TranslationStringId is
    /// set.
    /// </summary>
    public TranslationString? TranslationString { get; set; }

    public required string Culture { get; set; }

    public required string Value { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }
}
