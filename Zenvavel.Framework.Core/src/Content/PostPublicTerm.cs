namespace Zenvavel.Framework.Core.Content;

/// <summary>A term a public post is filed under, with its archive URL.</summary>
public sealed record PostPublicTerm(Guid Id, string Name, string Url);
