using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>The state of the archive that the site is building or restoring right now.</summary>
/// <param name="Stage">Where the run is now.</param>
/// <param name="Percent">How much of the run is finished.</param>
/// <param name="Message">Persian text a screen can show as it stands.</param>
/// <param name="Detail">The item the run is on, and how far through it, when there is one.</param>
/// <param name="Error">Set when the run failed, so that reconnecting after a dropped connection finds out why.</param>
/// <param name="RecordId">The archive being built, so a screen can follow it without also listing every other in progress.</param>
/// <param name="Log">The last items the run handled, oldest first.</param>
/// <param name="UpdatedAtUtc">When this was last written.</param>
public sealed record BackupProgressSnapshot(
    BackupStage Stage,
    int Percent,
    string Message,
    string Detail,
    string? Error,
    Guid? RecordId,
    IReadOnlyList<string> Log,
    DateTime UpdatedAtUtc)
{
    /// <summary>What callers get when nothing has started.</summary>
    ///
    /// <remarks>
    /// It is the same shape as a real run that has not recorded anything yet, on purpose —
    /// a screen that already knows how to draw those draws this one for free, and the
    /// information is true rather than silent.
    /// </remarks>
    public static readonly BackupProgressSnapshot Idle = new(BackupStage.Idle, 0, string.Empty, string.Empty, null, null, Array.Empty<string>(), DateTime.UtcNow);

    /// <summary>Whether the run is still moving.</summary>
    public bool IsRunning => Stage is not (BackupStage.Idle or BackupStage.Completed or BackupStage.Failed);
}
