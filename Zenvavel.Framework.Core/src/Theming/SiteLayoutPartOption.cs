namespace Zenvavel.Framework.Core.Theming;

/// <summary>A reusable layout part offered for a header or footer slot.</summary>
public sealed record SiteLayoutPartOption(Guid Id, SiteLayoutPartKind Kind, string Name);
