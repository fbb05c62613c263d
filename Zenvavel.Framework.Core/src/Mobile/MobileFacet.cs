namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A filter the app offers over a collection.</summary>
public sealed record MobileFacet;
