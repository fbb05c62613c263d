namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>The sites this installation serves.</summary>
public interface ISiteCatalog
{
    /// <summary>Every site, in matching order.</summary>
    IReadOnlyList<SiteDescriptor> Sites { get; }

    /// <summary>The site that serves requests no other site matches.</summary>
    SiteDescriptor Default { get; }
}
