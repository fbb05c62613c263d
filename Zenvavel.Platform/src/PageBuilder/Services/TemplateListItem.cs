namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>One library row: section or full-page template metadata (no body).</summary>
public sealed record TemplateListItem(Guid Id, string Name, string Kind, DateTimeOffset ModifiedOnUtc);
