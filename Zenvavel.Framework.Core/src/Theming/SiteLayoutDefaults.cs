namespace Zenvavel.Framework.Core.Theming;

/// <summary>The site-wide header and footer parts content inherits.</summary>
public sealed record SiteLayoutDefaults(Guid? HeaderPartId, Guid? FooterPartId);
