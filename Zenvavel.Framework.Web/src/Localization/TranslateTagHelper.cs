using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Translates text in views: <c>&lt;t key="signin.submit"&gt;Anmelden&lt;/t&gt;</c>. The
/// element content is the text itself (the default fallback); the key is the stable
/// lookup. <c>args</c> formats placeholders; <c>raw</c> treats the content as HTML.
/// </summary>
[HtmlTargetElement("t", Attributes = KeyAttribute)]
public sealed class TranslateTagHelper : TagHelper
{
    private const string KeyAttribute = "key";

    private readonly ITranslator _translator;

    public TranslateTagHelper(ITranslator translator) => _translator = translator;

    /// <summary>Stable translation key; matching is case-insensitive.</summary>
    [HtmlAttributeName(KeyAttribute)]
    public required string Key { get; set; }

    /// <summary>Arguments for a <c>{0}</c>-style format text.</summary>
    [HtmlAttributeName("args")]
    public object[]? Args { get; set; }

    /// <summary>Treat the (default or translated) content as HTML.</summary>
    [HtmlAttributeName("raw")]
    public bool Raw { get; set; }

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // Surrounding whitespace of the element content is dropped, so the fallback and the
        // comparison below both use the trimmed text.
        var defaultText = (await output.GetChildContentAsync()).GetContent().Trim();

        // A translation identical to the default counts as default, which decides both argument
        // encoding and whether the result is emitted as HTML.
        var isDefault = string.Equals(_translator.Get(Key, defaultText), defaultText, StringComparison.Ordinal);

        var text = Args is { Length: > 0 }
            ? _translator.Format(Key, defaultText, isDefault && !Raw
                ? Args.Select(a => a is IFormattable ? a : HtmlEncoder.Default.Encode(a?.ToString() ?? string.Empty)).ToArray()
                : Args)
            : _translator.Get(Key, defaultText);

        output.TagName = null; // render no surrounding element, just the text
        output.Attributes.Clear();

        if (Raw || isDefault)
        {
            // default text or an admin-authored translation: emitted as-is (not re-encoded)
            output.Content.SetHtmlContent(text);
        }
        else
        {
            // a catalog translation is user input at runtime: encoded like everything else
            output.Content.SetContent(text);
        }
    }
}
