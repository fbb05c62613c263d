namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Contributes widgets to the registry.</summary>
public interface IWidgetProvider
{
    IEnumerable<WidgetDescriptor> GetWidgets();
}
