/*
 * Stores one JSON value for a post under an Owner and Key pair, either for the whole post or,
 * through PostTranslationId, for a single translation.
 */
using System;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Posts.Domain;

/// <summary>Namespaced post metadata.</summary>
public sealed class PostMetadata : Entity, ISiteScoped
{
    public Guid PostId { get; set; }

    /// <summary>Null = language-independent.</summary>
    public Guid? PostTranslationId { get; set; }

    public required string Owner { get; set; }
    public required string Key { get; set; }
    public required string ValueJson { get; set; }
    public bool IsProtected { get; set; }
}
