using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Sms.Domain;

/// <summary>
/// Binds an integration-defined template to the identifier this gateway uses for it. The
/// same template can be mapped to several gateways — each pending pattern is approved
/// separately, so a migration is added as a new mapping and switched once it is ready.
/// </summary>
[AuditedEntity]
public sealed class SmsTemplateMapping : Entity, IAuditable
{
    /// <summary>The integration's template constant.</summary>
    public required string TemplateCode { get; set; }

    /// <summary>The gateway this mapping belongs to.</summary>
    public required Guid ProviderConfigId { get; set; }

    /// <summary>That gateway's own template id.</summary>
    public required string ProviderTemplateId { get; set; }

    /// <summary>Whether this mapping may be sent through; a disabled one is kept, not dropped.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Whether this mapping's gateway is the preferred one for <see cref="TemplateCode" />.
    /// Exactly one mapping per template should have this set.
    /// </summary>
    public bool IsPreferred { get; set; }

    /// <summary>How the pattern reads, for the admin.</summary>
    public string? SampleText { get; set; }

    /// <summary>Operator notes for the admin.</summary>
    public string? Note { get; set; }

    /// <inheritdoc />
    public DateTimeOffset CreatedOnUtc { get; set; }

    /// <inheritdoc />
    public Guid? CreatedById { get; set; }

    /// <inheritdoc />
    public DateTimeOffset? ModifiedOnUtc { get; set; }

    /// <inheritdoc />
    public Guid? ModifiedById { get; set; }
}
