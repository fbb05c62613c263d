namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>The request feature that carries the request's <see cref="SiteResolution"/>.</summary>
public interface ISiteResolutionFeature
{
    SiteResolution Resolution { get; }
}
