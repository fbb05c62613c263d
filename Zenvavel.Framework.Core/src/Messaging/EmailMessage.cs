namespace Zenvavel.Framework.Core.Messaging;

/// <summary>An e-mail to send: recipients, subject and HTML body, with an optional plain-text body.</summary>
public sealed record EmailMessage(IReadOnlyList<string> To, string Subject, string HtmlBody)
{
    /// <summary>The plain-text alternative of <see cref="HtmlBody"/>.</summary>
    public string? TextBody { get; init; }

    /// <summary>The sender address to use instead of the configured one.</summary>
    public string? FromOverride { get; init; }

    public string? ReplyTo { get; init; }
}
