namespace Zenvavel.Framework.Core.Common;

/// <summary>A failure with a stable machine code and a message for people.</summary>
public sealed record Error(string Code, string Message);
