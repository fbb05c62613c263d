using System.Text.Json.Serialization;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>The analyzed env passed to the detached helper via <c>--request</c>. Keep this shape in lockstep with <c>updater.ts</c>’s request schema (both ends are Zenvavel-owned; CA1056 does not apply).</summary>
public sealed record UpdaterRequest
{
    /// <summary>
    /// Nullable so requests that omit it still deserialize; the shown code reads no value from it.
    /// </summary>
    public int? SchemaVersion { get; init; }
    public string? OperationId { get; init; }
    public string? Operation { get; init; }
    public required string Product { get; init; }
    public required string Version { get; init; }
    public required string AppPath { get; init; }
    public required string StagingPath { get; init; }
    public required string BackupPath { get; init; }
    public required string LogPath { get; init; }
    /// <summary>
    /// Left at zero when not set, since it is neither required nor nullable.
    /// </summary>
    public int ProcessId { get; init; }
    public IReadOnlyList<string>? ProtectedPaths { get; init; }
    public string? VersionFileName { get; init; }
    public string? TargetKind { get; init; }
    public string? TargetId { get; init; }
    public string? TargetRoot { get; init; }
    public string? ResultPath { get; init; }
    public IReadOnlyList<UpdaterFile>? Files { get; init; }
    public UpdaterRestart? Restart { get; init; }
}
