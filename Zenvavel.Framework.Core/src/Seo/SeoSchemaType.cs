namespace Zenvavel.Framework.Core.Seo;

/// <summary>A schema.org type an editor may pick for a page.</summary>
public sealed record SeoSchemaType(string Value, string Label);
