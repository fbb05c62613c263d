namespace Zenvavel.Framework.Core.Security;

/// <summary>Every declared permission.</summary>
public interface IPermissionCatalog
{
    IReadOnlyCollection<PermissionDefinition> All { get; }

    /// <summary>The permission named <paramref name="name"/> (ignoring case), or null.</summary>
    PermissionDefinition? Find(string name);

    /// <summary>The permissions grouped by category.</summary>
    IReadOnlyList<IGrouping<string, PermissionDefinition>> ByCategory();
}
