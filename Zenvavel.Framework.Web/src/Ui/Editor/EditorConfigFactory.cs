using System.Text.Encodings.Web;
using System.Text.Json;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Editor;

namespace Zenvavel.Framework.Web.Ui.Editor;

/// <summary>
/// Builds the JSON configuration contract consumed by the browser editor host. The page-local
/// context supplies the element id at render time; the rest is resolved from the named profile.
/// </summary>
public sealed class EditorConfigFactory
{
    /// <summary>
    /// UnicodeRanges.All keeps non-Latin text readable in the output. HTML-sensitive characters
    /// such as &lt; and &amp; are still escaped.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly IEditorProfileRegistry _registry;
    private readonly IAssetUrlResolver _assets;

    /// <summary>Creates a config factory.</summary>
    /// <param name="registry">Profile registry.</param>
    /// <param name="assets">Asset URL resolver.</param>
    public EditorConfigFactory(IEditorProfileRegistry registry, IAssetUrlResolver assets)
    {
        _registry = registry;
        _assets = assets;
    }

    /// <summary>Returns the requested profile, or the default profile for an unknown name.</summary>
    /// <param name="profile">Optional profile name.</param>
    /// <returns>The selected profile descriptor.</returns>
    public EditorProfileDescriptor Resolve(string? profile)
        => (string.IsNullOrWhiteSpace(profile) ? null : _registry.Find(profile)) ?? _registry.Default;

    /// <summary>Builds the JSON object passed to the editor boot script.</summary>
    /// <param name="profile">Profile to render.</param>
    /// <param name="elementId">Element id of the editor target.</param>
    /// <param name="height">Optional first-paint height override; otherwise the profile's own.</param>
    /// <returns>Strict JSON.</returns>
    public string BuildJson(EditorProfileDescriptor profile, string elementId, int? height = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The Ordinal comparer makes keys case-sensitive. The camel-case naming policy does not
        // rename dictionary keys, so these names are emitted exactly as written.
        var content = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = elementId,
            ["profile"] = profile.Name,
            ["plugins"] = string.Join(' ', profile.Plugins),
            ["menubar"] = profile.MenuBar.Count == 0 ? null : string.Join(' ', profile.MenuBar),
            ["toolbar"] = profile.Toolbar,
            ["sourceView"] = profile.SourceView,
            ["mediaLibrary"] = profile.MediaLibrary,
            ["statusBar"] = profile.StatusBar,
            ["minHeight"] = height ?? profile.MinHeight,
            ["maxHeight"] = profile.MaxHeight,
            ["baseUrl"] = _assets.RawUrl("Platform:tinymce"),
            ["contentCss"] = new[]
            {
                _assets.Url("Platform:tinymce/skins/content/default/content.min.css"),
                _assets.Url("Platform:css/zenvavel-editor-content.css")
            },
            ["extra"] = profile.Extra
        };
        return JsonSerializer.Serialize(content, SerializerOptions);
    }
}
