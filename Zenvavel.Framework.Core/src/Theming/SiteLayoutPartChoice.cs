namespace Zenvavel.Framework.Core.Theming;

/// <summary>A content item's header or footer choice; the default value inherits.</summary>
public readonly record struct SiteLayoutPartChoice(SiteLayoutPartMode Mode, Guid? PartId);
