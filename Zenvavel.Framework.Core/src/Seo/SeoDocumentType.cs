namespace Zenvavel.Framework.Core.Seo;

/// <summary>What kind of document a page is, for Open Graph and structured data.</summary>
public enum SeoDocumentType
{
    Website,
    Article,
    Collection,
    Profile,
}
