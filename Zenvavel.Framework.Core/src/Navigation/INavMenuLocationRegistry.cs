namespace Zenvavel.Framework.Core.Navigation;

public interface INavMenuLocationRegistry
{
    IReadOnlyList<NavMenuLocation> All { get; }

    NavMenuLocation? Find(string? id);

    /// <summary>The locations whose declaring plugin is enabled for the site of these services.</summary>
    IReadOnlyList<NavMenuLocation> AvailableIn(IServiceProvider services);
}
