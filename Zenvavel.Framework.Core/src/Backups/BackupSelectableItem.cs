namespace Zenvavel.Framework.Core.Backups;

/// <summary>A part of a source that can be picked on its own, e.g. one table.</summary>
public sealed record BackupSelectableItem(string Id, string Title, string? Group, long EstimatedCount, bool SelectedByDefault);
