namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>Redirects the data writes of the current scope to another site for a while.</summary>
public interface ISiteQueryScope
{
    /// <summary>The site writes go to, or null when they go to the current site.</summary>
    int? WriteSiteId { get; }

    /// <summary>Sends writes to <paramref name="siteId"/> until the returned handle is disposed.</summary>
    IDisposable WriteTo(int siteId);
}
