using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Menus.Domain;

/// <summary>A named navigation tree rendered in theme locations. The tree itself is MenuItem rows:
/// the place of each element is its parent and its order.</summary>
public sealed class Menu : Entity, IAuditable, ISiteScoped
{
    /// <summary>The name an administrator reads in the Menus list.</summary>
    public required string Name { get; set; }

    /// <summary>Stable identity of the Menu.</summary>
    public required string SystemName { get; set; }

    /// <summary>An admin-side note on what the Menu is for, optional.</summary>
    public string? Description { get; set; }

    /// <summary>The Settings modal's auto-add-pages option.</summary>
    public bool AutoAddPages { get; set; }

    /// <summary>Assignments live in MenuLocationAssignment, keyed by the location SystemName.</summary>
    public ICollection<MenuItem> Items { get; set; } = new List<MenuItem>();

    /// <inheritdoc />
    public DateTimeOffset CreatedOnUtc { get; set; }
    /// <inheritdoc />
    public Guid? CreatedById { get; set; }
    /// <inheritdoc />
    public DateTimeOffset? ModifiedOnUtc { get; set; }
    /// <inheritdoc />
    public Guid? ModifiedById { get; set; }
}
