namespace Zenvavel.Framework.Core.Content;

/// <summary>Where an extra panel sits in the post or page editor.</summary>
public enum PostEditorPanelPlacement
{
    Main,
    Sidebar,
}
