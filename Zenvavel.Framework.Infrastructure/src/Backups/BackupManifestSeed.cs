using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Framework.Infrastructure.Backups;

/// <summary>The executor-owned inputs of the manifest; segments and the writer fill in the rest.</summary>
public sealed record BackupManifestSeed
{
    public required Guid Id { get; init; }
    public required BackupKind Kind { get; init; }
    public required DateTime CreatedAtUtc { get; init; }
    public string? CreatedBy { get; init; }
    public string? Note { get; init; }
    public required BackupProductInfo Product { get; init; }
    /// <summary>
    /// Each seed gets its own BackupSiteInfo, so Site is non-null unless an initializer sets it to
    /// null.
    /// </summary>
    public BackupSiteInfo Site { get; init; } = new();

    /// <summary>Logical path of a nested payload archive, if any.</summary>
    public string? NestedPayload { get; init; }
    public bool? NestedPayloadEncrypted { get; init; }
}
