namespace Zenvavel.Framework.Core.Content;

/// <summary>The stored comment and the message to show its author.</summary>
public sealed record ContentCommentSubmission(
    Guid Id,
    ContentCommentState State,
    string Message,
    string AuthorName,
    string Body,
    DateTimeOffset CreatedOnUtc);
