namespace Zenvavel.Framework.Core.Events;

/// <summary>The seam that saving changes drains the raised domain events into.</summary>
public interface IDomainEventDispatcher;
