namespace Zenvavel.Framework.Core.Mobile;

/// <summary>One page of a collection, searched, sorted and filtered as the app asks.</summary>
public sealed record MobileCollectionQuery
{
    public int Page { get; init; } = 1;

    public string? Search { get; init; }

    public string? Sort { get; init; }

    public IReadOnlyDictionary<string, string> Filters { get; init; } = new Dictionary<string, string>();
}
