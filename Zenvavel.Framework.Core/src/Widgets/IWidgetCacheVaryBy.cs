namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Implemented by widget settings whose output differs per request value (e.g. a page query).</summary>
public interface IWidgetCacheVaryBy
{
    IReadOnlyList<string> GetCacheVaryByKeys();
}
