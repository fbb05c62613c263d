namespace Zenvavel.Framework.Core.Content;

/// <summary>The previous or next post of the same type.</summary>
public sealed record PostPublicNavigationItem(string Title, string Url);
