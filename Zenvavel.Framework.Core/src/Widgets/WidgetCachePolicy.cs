namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Whether, and for how long, a widget's rendered output may be cached.</summary>
public sealed record WidgetCachePolicy(bool IsCacheable, TimeSpan Duration, IReadOnlyList<string>? VaryBy)
{
    /// <summary>Output is never cached.</summary>
    public static WidgetCachePolicy None { get; } = new(false, TimeSpan.Zero, null);
}
