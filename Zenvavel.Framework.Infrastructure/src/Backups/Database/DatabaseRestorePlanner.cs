/*
 * Immutable records for a database restore: options that tune it, a plan pairing each dump table
 * with a target table and a selection flag, and a report of counts and warnings.
 */
using Zenvavel.Framework.Core;

namespace Zenvavel.Framework.Infrastructure.Backups.Database;

public sealed record DatabaseRestoreOptions
{
  public IReadOnlyList<string> Tables { get; init; } = [];

  /// <summary>
  /// The default map compares keys ignoring case; a map supplied through init keeps its own
  /// comparer.
  /// </summary>
  public IReadOnlyDictionary<string, string> SchemaMap { get; init; } =
    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

  public bool UseSingleTransaction { get; init; } = true;

  public bool SkipMissingTables { get; init; } = false;

  public int BatchSize { get; init; } = 5000;

  public int CommandTimeoutSeconds { get; init; } = 0;
}

public sealed record DatabaseRestoreStep(
  DumpTableInfo Source,
  BackupTable Target,
  bool Selected
);

public sealed record DatabaseRestorePlan(
  IReadOnlyList<DatabaseRestoreStep> Steps,
  IReadOnlyList<string> Warnings,
  string SourceDatabase)
{
  public IReadOnlyList<string> SkippedTables { get; init; } = [];

  /// <summary>
  /// Recounted on each read by scanning Steps; the result is not cached.
  /// </summary>
  public int SelectedTableCount => Steps.Count(step => step.Selected);
}

public sealed record DatabaseRestoreReport(
  int TableCount,
  long RowCount,
  IReadOnlyList<string> Warnings)
{
  public IReadOnlyList<string> SkippedTables { get; init; } = [];
}
