namespace Zenvavel.Framework.Core.Widgets;

/// <summary>One post as the single-post widgets render it: its summary, body and neighbours.</summary>
public sealed record WidgetPostDetail(
    WidgetPostSummary Summary,
    string? BodyHtml,
    string? Format,
    DateTimeOffset? ModifiedOnUtc,
    WidgetPostSummary? Previous,
    WidgetPostSummary? Next);
