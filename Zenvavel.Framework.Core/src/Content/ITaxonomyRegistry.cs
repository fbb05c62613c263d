namespace Zenvavel.Framework.Core.Content;

/// <summary>The registered taxonomies, in order, looked up by system name ignoring case.</summary>
public interface ITaxonomyRegistry
{
    IReadOnlyCollection<TaxonomyDescriptor> All { get; }

    TaxonomyDescriptor? Find(string systemName);
}
