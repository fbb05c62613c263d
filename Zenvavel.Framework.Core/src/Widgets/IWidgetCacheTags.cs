namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Implemented by widget settings whose cached output depends on other content.</summary>
public interface IWidgetCacheTags
{
    /// <summary>The tags whose invalidation evicts the widget's cached output.</summary>
    IReadOnlyList<string> GetCacheTags();
}
