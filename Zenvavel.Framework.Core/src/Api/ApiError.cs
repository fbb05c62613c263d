namespace Zenvavel.Framework.Core.Api;

/// <summary>An API failure: a stable code, a message for people, and optional per-field messages.</summary>
public sealed record ApiError(string Code, string Message, IReadOnlyDictionary<string, string[]>? Fields = null);
