namespace Zenvavel.Framework.Core.Widgets;

/// <summary>A custom lookup that picker fields name through their source.</summary>
public interface IWidgetLookupProvider
{
    /// <summary>The source name fields use to select this lookup (compared ignoring case).</summary>
    string Source { get; }

    Task<IReadOnlyList<WidgetLookupItem>> SearchAsync(string? search, int take, CancellationToken cancellationToken = default);

    Task<WidgetLookupItem?> FindAsync(string? value, CancellationToken cancellationToken = default);
}
