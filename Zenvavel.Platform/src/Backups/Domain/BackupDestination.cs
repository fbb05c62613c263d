/*
 * Holds one configured remote-copy target: its provider id and JSON settings, whether it is
 * enabled, whether the local file is removed after upload, the result of its latest test, and
 * audit and soft-delete timestamps.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Backups.Domain;

/// <summary>
/// A named, managed remote-copy target. <see cref="SettingsJson"/> holds the
/// provider's settings.
/// </summary>
[AuditedEntity]
public sealed class BackupDestination : Entity, IAuditable, ISoftDelete
{
    public required string Name { get; set; }

    public required string ProviderId { get; set; }

    /// <summary>JSON of the provider's configuration.</summary>
    public string SettingsJson { get; set; } = "{}";

    public bool IsEnabled { get; set; } = true;

    public bool DeleteLocalAfterUpload { get; set; }

    public DateTimeOffset? LastTestUtc { get; set; }

    /// <summary>
    /// This is nullable, so besides pass and fail it can hold no outcome at all.
    /// </summary>
    public bool? LastTestSucceeded { get; set; }

    public string? LastTestError { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    public bool IsDeleted { get; set; }

    public DateTimeOffset? DeletedOnUtc { get; set; }
}
