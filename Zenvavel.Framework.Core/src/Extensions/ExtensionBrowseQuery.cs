/*
 * Optional search, category, tag and sort filters for browsing the extension catalogue.
 */
namespace Zenvavel.Framework.Core.Extensions;

public sealed record ExtensionBrowseQuery(string? Search, string? Category, string? Tag, string? Sort);
