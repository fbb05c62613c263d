namespace Zenvavel.Framework.Core.Common;

/// <summary>A failure with a stable machine code and a message for people.</summary>
public sealed record Error
{
    public Error(string code, string description)
    {
        Code = code;
        Message = description;
    }

    /// <summary>The stable identifier callers match on, e.g. <c>backup.corrupt</c>.</summary>
    public string Code { get; }

    /// <summary>The description shown to people; a caller may reword it for its context.</summary>
    public string Message { get; set; }
}
