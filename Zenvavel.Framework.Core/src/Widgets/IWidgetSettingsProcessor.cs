namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Normalizes validated widget settings (sanitizing, defaults) before they are stored.</summary>
public interface IWidgetSettingsProcessor
{
    ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default);
}
