namespace Zenvavel.Framework.Core.Seo;

/// <summary>One step of the page's breadcrumb trail.</summary>
public sealed record SeoBreadcrumb(string Name, string Path);
