namespace Zenvavel.Framework.Core.Seo;

/// <summary>The schema.org types editors may pick.</summary>
public interface ISeoSchemaTypeCatalog
{
    IReadOnlyList<SeoSchemaType> All { get; }

    bool Contains(string value);
}
