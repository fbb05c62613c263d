namespace Zenvavel.Framework.Core.Seo;

/// <summary>Contributes schema.org types to the catalog.</summary>
public interface ISeoSchemaTypeProvider
{
    IEnumerable<SeoSchemaType> GetSchemaTypes();
}
