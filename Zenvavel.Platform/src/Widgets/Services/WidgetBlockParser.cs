using Zenvavel.Platform.Features.Widgets.Catalog.Tabs;

namespace Zenvavel.Platform.Features.Widgets.Services;

/// <summary>
/// بلوک‌های چندگانهٔ برگه‌ها و تاشه: هر بلوک با یک خط «---» جدا می‌شود؛ عنوان خط اول و بدن بقیه.
/// </summary>
internal static class WidgetBlockParser
{
    private const string Separator = "---";

    public static IReadOnlyList<TabPanel> Parse(string? source)
    {
        var panels = new List<TabPanel>();
        // The split only matches "\n---\n" exactly. Text with "\r\n" line endings keeps its
        // separators and stays one block.
        var blocks = (source ?? string.Empty).Split("\n---\n", StringSplitOptions.RemoveEmptyEntries);
        foreach (var block in blocks)
        {
            // Only the first newline is split on, so the body keeps its own line breaks. For
            // example, "Tab\nA\nB" gives the title "Tab" and the body "A\nB".
            var parts = block.Split('\n', 2);
            var title = parts[0].Trim();
            // A block with a blank first line is dropped entirely, including its body.
            if (title.Length == 0)
            {
                continue;
            }
            panels.Add(new TabPanel(title, parts.Length > 1 ? parts[1].Trim() : string.Empty));
        }
        return panels;
    }

    /// <summary>
    /// Rebuilds the text in the same separator format so that Parse can read it back. Titles are
    /// trimmed but not sanitized.
    /// </summary>
    public static string SanitizeBlocks(string source, WidgetHtmlSanitizer sanitizer) =>
        string.Join("\n---\n", Parse(source).Select(panel => $"{panel.Title}\n{sanitizer.Sanitize(panel.Html)}"));
}
