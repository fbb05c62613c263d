using System;
using System.Collections.Generic;
using Zenvavel.Framework.Web.Ui;

namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>ViewModel for the post revision history shell.</summary>
public sealed class PostRevisionsModel
{
    /// <summary>
    /// Revision history is shown per post; TranslationId and EditCulture pick the translation whose
    /// revisions are listed.
    /// </summary>
    public Guid PostId { get; init; }

    public Guid TranslationId { get; init; }

    public required string EditCulture { get; init; }

    public required string PostTitle { get; init; }

    /// <summary>
    /// Concurrency token carried through the view as a string so a later save can detect a
    /// concurrent edit.
    /// </summary>
    public required string RowVersion { get; init; }

    /// <summary>Revision rows; default empty so views never need a null check.</summary>
    public IReadOnlyList<PostRevisionListItem> Revisions { get; init; } = [];

    /// <summary>
    /// Both revision ids are null until two revisions are chosen, and Comparison stays empty until
    /// then.
    /// </summary>
    public Guid? FromRevisionId { get; init; }

    public Guid? ToRevisionId { get; init; }

    /// <summary>The compare rows for the two chosen revisions. Default empty.</summary>
    public IReadOnlyList<RevisionCompareField> Comparison { get; init; } = [];
}
