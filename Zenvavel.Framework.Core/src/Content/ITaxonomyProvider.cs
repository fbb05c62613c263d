namespace Zenvavel.Framework.Core.Content;

/// <summary>Contributes taxonomies to the registry.</summary>
public interface ITaxonomyProvider
{
    IEnumerable<TaxonomyDescriptor> GetTaxonomies();
}
