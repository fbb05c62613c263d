namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Every widget the providers contribute, looked up by name.</summary>
public interface IWidgetRegistry
{
    IReadOnlyList<WidgetDescriptor> All { get; }

    WidgetDescriptor? Find(string name);
}
