namespace Zenvavel.Framework.Core.Content;

/// <summary>Contributes editor panels to the registry.</summary>
public interface IPostEditorPanelProvider
{
    IEnumerable<PostEditorPanelDescriptor> GetPanels();
}
