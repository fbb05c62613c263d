/*
 * Supplies named rich-text editor presets as EditorProfileDescriptor records.
 */
namespace Zenvavel.Framework.Core.Editor;

public interface IEditorProfileProvider
{
    IEnumerable<EditorProfileDescriptor> GetProfiles();
}
