namespace Zenvavel.Framework.Core.Content;

/// <summary>The registered editor panels.</summary>
public interface IPostEditorPanelRegistry
{
    IReadOnlyCollection<PostEditorPanelDescriptor> All { get; }

    /// <summary>The enabled panels for a post type at a placement, in order.</summary>
    IReadOnlyList<PostEditorPanelDescriptor> GetPanels(string postType, PostEditorPanelPlacement placement);
}
