/*
 * TinyMCE engine and editor asset paths, each built from the "Platform:" module prefix, so Engine
 * becomes "Platform:tinymce/tinymce.min.js". EngineBase is the folder that holds the engine file
 * and its content skin.
 */
namespace Zenvavel.Framework.Web.Ui.Editor;

public static class EditorAssetPaths
{
    private const string Module = "Platform:";

    public const string EngineBase = $"{Module}tinymce";
    public const string Engine = $"{Module}tinymce/tinymce.min.js";
    public const string EngineContentStyles = $"{Module}tinymce/skins/content/default/content.min.css";
    public const string Script = $"{Module}js/zenvavel-editor.js";
    public const string Styles = $"{Module}css/zenvavel-editor.css";
    public const string ContentStyles = $"{Module}css/zenvavel-editor-content.css";
    public const string MediaPickerScript = $"{Module}js/zenvavel-media-picker.js";
}
