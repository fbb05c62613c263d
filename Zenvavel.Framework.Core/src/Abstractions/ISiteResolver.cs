namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>Chooses the site for an inbound request.</summary>
public interface ISiteResolver
{
    SiteResolution Resolve(SiteRequest request);
}
