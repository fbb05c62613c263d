namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>One entry of an entity panel's search result list.</summary>
/// <param name="ObjectId">The picked entity's own id.</param>
/// <param name="Label">The candidate's own name.</param>
/// <param name="Detail">Secondary detail the panel marks a candidate with; may be null.</param>
public sealed record MenuCandidateDto(string ObjectId, string Label, string? Detail);
