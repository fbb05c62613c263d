namespace Zenvavel.Framework.Core.Domain;

/// <summary>The base of the platform's entities: a <see cref="Guid"/> key, set when the entity is created.</summary>
public abstract class Entity
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
}
