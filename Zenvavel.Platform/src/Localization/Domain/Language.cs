/*
 * A language the site can offer, with its code, names, text direction, default and enabled flags,
 * sort order and audit fields.
 */
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Localization.Domain;

public sealed class Language : Entity, IAuditable
{
    public required string Code { get; set; }

    public required string Name { get; set; }

    public required string NativeName { get; set; }

    public bool IsRtl { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>
    /// A new language starts out enabled unless the caller sets this flag to false.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public int DisplayOrder { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }
}
