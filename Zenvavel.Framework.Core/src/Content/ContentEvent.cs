using Zenvavel.Framework.Core.Events;

namespace Zenvavel.Framework.Core.Content;

/// <summary>Something happened to a content item (a post, a page, ...).</summary>
public abstract record ContentEvent(string EntityType, Guid EntityId) : IEvent
{
    /// <summary>The culture the change was made in, when it concerns one translation.</summary>
    public string? Culture { get; init; }
}

/// <summary>The item was saved.</summary>
public sealed record ContentSavedEvent(string EntityType, Guid EntityId) : ContentEvent(EntityType, EntityId)
{
    /// <summary>Whether this save created the item.</summary>
    public bool IsNew { get; init; }

    public string? Status { get; init; }

    public string? PreviousStatus { get; init; }
}

/// <summary>The item became published.</summary>
public sealed record ContentPublishedEvent(string EntityType, Guid EntityId) : ContentEvent(EntityType, EntityId);

/// <summary>The item stopped being published.</summary>
public sealed record ContentUnpublishedEvent(string EntityType, Guid EntityId) : ContentEvent(EntityType, EntityId);

/// <summary>The item was moved to the trash.</summary>
public sealed record ContentTrashedEvent(string EntityType, Guid EntityId) : ContentEvent(EntityType, EntityId);

/// <summary>The item was restored from the trash.</summary>
public sealed record ContentRestoredEvent(string EntityType, Guid EntityId) : ContentEvent(EntityType, EntityId);

/// <summary>The item was deleted for good.</summary>
public sealed record ContentDeletedEvent(string EntityType, Guid EntityId) : ContentEvent(EntityType, EntityId);
