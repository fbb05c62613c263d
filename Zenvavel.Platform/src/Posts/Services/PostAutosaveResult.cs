/*
 * Autosave outcome: the update time and whether nothing changed.
 */
namespace Zenvavel.Platform.Features.Posts.Services;

public sealed record PostAutosaveResult(DateTimeOffset UpdatedOnUtc, bool Unchanged);
