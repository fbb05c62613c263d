namespace Zenvavel.Framework.Core.Editor;

public interface IEditorProfileRegistry
{
    /// <summary>The profile used when none, or an unknown one, is asked for.</summary>
    EditorProfileDescriptor Default { get; }

    EditorProfileDescriptor? Find(string name);
}
