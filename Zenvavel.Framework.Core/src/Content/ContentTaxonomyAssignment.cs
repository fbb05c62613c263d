namespace Zenvavel.Framework.Core.Content;

/// <summary>The validated set of terms a content item is to be filed under.</summary>
public sealed record ContentTaxonomyAssignment(IReadOnlySet<Guid> TermIds);
