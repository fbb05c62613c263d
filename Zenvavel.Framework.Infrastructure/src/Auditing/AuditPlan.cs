namespace Zenvavel.Framework.Infrastructure.Auditing;

/// <summary>The resolved audit settings for one entity type.</summary>
internal sealed class AuditPlan
{
    /// <summary>Properties never captured.</summary>
    public required IReadOnlySet<string> IgnoredProperties { get; init; }

    /// <summary>Properties captured only in masked form.</summary>
    public required IReadOnlySet<string> MaskedProperties { get; init; }

    /// <summary>The attribution string for writes of this type.</summary>
    public required string Origin { get; init; }
}
