namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>Runs work inside a site: in a given scope, or once per site in scopes of its own.</summary>
public interface ISiteScopeFactory
{
    /// <summary>Makes <paramref name="siteId"/> the site of the scope that <paramref name="services"/> belongs to.</summary>
    void Enter(IServiceProvider services, int siteId);

    /// <summary>Runs <paramref name="work"/> once per site, each time in a new scope entered into that site.</summary>
    Task ForEachSiteAsync(Func<IServiceProvider, CancellationToken, Task> work, CancellationToken cancellationToken = default);
}
