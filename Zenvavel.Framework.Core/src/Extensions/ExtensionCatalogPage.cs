/*
 * Holds one page of packages with its page number, size and total counts, plus the category names;
 * both lists default to empty.
 */
namespace Zenvavel.Framework.Core.Extensions;

/// <summary>One page of the repository catalogue.</summary>
public sealed record ExtensionCatalogPage
{
    public int Page { get; init; }

    public int PageSize { get; init; }

    public int TotalCount { get; init; }

    public int TotalPages { get; init; }

    public IReadOnlyList<ExtensionPackageInfo> Items { get; init; } = [];

    public IReadOnlyList<string> Categories { get; init; } = [];
}
