using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Content;

/// <summary>Submits comments on content items, under the same moderation rules as the public form.</summary>
public interface IContentCommentAuthoring
{
    Task<Result<ContentCommentSubmission>> SubmitAsync(ContentCommentSubmitRequest request, CancellationToken cancellationToken = default);
}
