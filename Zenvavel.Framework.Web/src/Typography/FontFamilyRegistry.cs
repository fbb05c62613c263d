/*
 * Gathers font family descriptors from every provider, validates each one, rejects duplicate keys,
 * and then serves lookups, CSS font stacks and @font-face rules. The constructor throws
 * InvalidOperationException on the first bad or duplicated descriptor, so an instance only ever
 * holds descriptors that passed these checks. Find, Stack and BuildFaceCss all resolve keys
 * through the same ordinal dictionary. BuildFaceCss writes validated paths, weights, styles and
 * ranges straight into CSS text.
 */
using System.Text;
using Zenvavel.Framework.Core.Typography;

namespace Zenvavel.Framework.Web.Typography;

/// <summary>
/// Registry of curated family descriptors. Validates every descriptor up front — an unsafe or
/// colliding family aborts host start-up, so none emits CSS or is selectable at runtime.
/// </summary>
internal sealed class FontFamilyRegistry : IFontFamilyRegistry
{
    private readonly IReadOnlyDictionary<string, FontFamilyDescriptor> _byKey;

    public FontFamilyRegistry(IEnumerable<IFontFamilyProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        // A provider that returns null contributes nothing, and null descriptors are dropped, so
        // neither stops the other providers from being read.
        var all = providers
            .SelectMany(provider => provider.GetFonts() ?? Array.Empty<FontFamilyDescriptor>())
            .Where(descriptor => descriptor is not null)
            .ToList();
        foreach (var descriptor in all)
        {
            // Validation runs before the duplicate check, so an invalid descriptor is reported
            // even if its key is also duplicated.
            Validate(descriptor);
        }

        // Keys are compared ordinally, which is case-sensitive, and only the first duplicated key
        // in provider order is named in the error.
        var duplicate = all.GroupBy(descriptor => descriptor.Key, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException(
                $"Font family '{duplicate.Key}' is registered more than once.");
        }

        // ToDictionary would also throw on a repeated key; the check above makes that case fail
        // with a clearer message instead.
        _byKey = all.ToDictionary(descriptor => descriptor.Key, StringComparer.Ordinal);
        // Selectable keeps this Script, Order, DisplayName ordering and leaves out hidden
        // descriptors.
        All = all.OrderBy(descriptor => descriptor.Script).ThenBy(descriptor => descriptor.Order)
            .ThenBy(descriptor => descriptor.DisplayName, StringComparer.Ordinal).ToList();
        Selectable = new List<FontFamilyDescriptor>(
            All.Where(descriptor => !descriptor.Hidden));
    }

    public IReadOnlyList<FontFamilyDescriptor> All { get; }

    public IReadOnlyList<FontFamilyDescriptor> Selectable { get; }

    public FontFamilyDescriptor? Find(string? key)
        => key is { Length: > 0 } && _byKey.TryGetValue(key, out var found) ? found : null;

    public string Stack(string? key, string? fallback = null)
        => Find(key)?.CssStack ?? fallback ?? "inherit";

    public string BuildFaceCss(IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var builder = new StringBuilder();
        // Distinct emits each family's rules once; unknown keys and families without faces are
        // skipped silently.
        foreach (var key in keys.Distinct(StringComparer.Ordinal))
        {
            var family = Find(key);
            if (family is null || family.Faces is not { Count: > 0 })
            {
                continue;
            }
            foreach (var face in family.Faces)
            {
                // For stack Inter, sans-serif and a face at /fonts/inter.woff2 with weight 400 and
                // style normal, this writes
                // @font-face{font-family:"Inter";src:url("/fonts/inter.woff2")
                // format("woff2");font-weight:400;font-style:normal;font-display:swap;} with no
                // unicode-range.
                builder.Append("@font-face{font-family:").Append(QuotedName(family))
                    .Append(";src:url(\"").Append(face.Path).Append("\") format(\"")
                    .Append(FormatOf(face.Path)).Append("\");font-weight:").Append(face.Weight)
                    .Append(";font-style:").Append(face.Style).Append(";font-display:swap;");
                var range = face.UnicodeRange;
                if (range is { Length: > 0 })
                {
                    builder.Append("unicode-range:").Append(range).Append(';');
                }
                builder.Append('}');
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The first face name of the stack, quoted, so <c>font-family</c> can reference it.
    /// A name not already in double or single quotes is wrapped in double quotes.
    /// </summary>
    private static string QuotedName(FontFamilyDescriptor family)
    {
        // For a stack like Inter, "Helvetica", sans-serif, this yields "Inter" in quotes. A first
        // name already in double or single quotes is kept as it is.
        var first = family.CssStack.Split(',')[0].Trim();
        return first.StartsWith('"') || first.StartsWith('\'') ? first : "\"" + first + "\"";
    }

    /// <summary>The <c>@font-face format()</c> hint for a packaged file.</summary>
    private static string FormatOf(string path)
        => path.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase) ? "woff2"
            : path.EndsWith(".woff", StringComparison.OrdinalIgnoreCase) ? "woff"
            : path.EndsWith(".otf", StringComparison.OrdinalIgnoreCase) ? "opentype"
            : "truetype";

    /// <summary>
    /// Rejects a descriptor whose key, name, stack, paths or face metadata could smuggle CSS or
    /// produce an invalid declaration, so none reaches a style block.
    /// </summary>
    private static void Validate(FontFamilyDescriptor descriptor)
    {
        // Any key for which FontFamilyKeys.IsValidKey returns false aborts construction.
        if (!FontFamilyKeys.IsValidKey(descriptor.Key))
        {
            throw new InvalidOperationException(
                $"Font family key '{descriptor.Key}' must be lowercase kebab-case, 1-32 characters.");
        }
        // These three keys are refused even when they are otherwise valid.
        if (descriptor.Key is "inherit" or "body" or "heading")
        {
            throw new InvalidOperationException(
                $"Font family key '{descriptor.Key}' is reserved: it names a token, not a family.");
        }
        if (string.IsNullOrWhiteSpace(descriptor.DisplayName))
        {
            throw new InvalidOperationException(
                $"Font family '{descriptor.Key}' has no display name.");
        }
        if (string.IsNullOrWhiteSpace(descriptor.CssStack)
            || descriptor.CssStack.AsSpan().IndexOfAny(";{}<>\\".AsSpan()) >= 0)
        {
            throw new InvalidOperationException(
                $"Font family '{descriptor.Key}' has an unsafe CSS stack: '{descriptor.CssStack}'.");
        }
        foreach (var face in descriptor.Faces)
        {
            ValidateFace(descriptor.Key, face);
        }
    }

    private static void ValidateFace(string key, FontFace face)
    {
        // The path must start with exactly one slash and contain no "..": "/fonts/a.woff2" passes,
        // while "//host/a.woff2" and "/fonts/../a" fail.
        if (string.IsNullOrWhiteSpace(face.Path) || !face.Path.StartsWith('/')
            || face.Path.StartsWith("//", StringComparison.Ordinal)
            || face.Path.Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Font family '{key}' has a face path that is not a same-origin root-relative path: '{face.Path}'.");
        }
        // The path sits inside url("..."), so quotes and parentheses are refused along with the
        // other CSS delimiters.
        if (face.Path.AsSpan().IndexOfAny("\"'();{}<>\\".AsSpan()) >= 0)
        {
            throw new InvalidOperationException(
                $"Font family '{key}' has a face path with characters that cannot appear in a url(): '{face.Path}'.");
        }
        if (!WeightPattern(face.Weight))
        {
            throw new InvalidOperationException(
                $"Font family '{key}' has an invalid font-weight '{face.Weight}'.");
        }
        if (face.Style is not ("normal" or "italic" or "oblique"))
        {
            throw new InvalidOperationException(
                $"Font family '{key}' has an invalid font-style '{face.Style}'.");
        }
        var range = face.UnicodeRange;
        // A null or empty range is allowed and then left out of the rule; a non-empty one is
        // limited to 2048 characters.
        if (range is { Length: > 0 } &&
            (range.Length > 2048 || range.AsSpan().IndexOfAny(";{}<>\"'\\".AsSpan()) >= 0))
        {
            throw new InvalidOperationException(
                $"Font family '{key}' has an unsafe unicode-range.");
        }
    }

    /// <summary>Accepts space-separated weights of 1-1000, at most nine characters in all.</summary>
    private static bool WeightPattern(string? weight)
    {
        // The nine-character limit fits pairs such as "100 900".
        if (string.IsNullOrWhiteSpace(weight) || weight.Length > 9)
        {
            return false;
        }
        foreach (var part in weight.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Every space-separated part must parse and lie within 1-1000, so "100 900" passes
            // while "0" and "1001" fail.
            if (!int.TryParse(part, out var value) || value is < 1 or > 1000)
            {
                return false;
            }
        }
        return true;
    }
}
