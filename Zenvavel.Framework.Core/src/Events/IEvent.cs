namespace Zenvavel.Framework.Core.Events;

/// <summary>Marks a message that is published to the event handlers.</summary>
public interface IEvent;
