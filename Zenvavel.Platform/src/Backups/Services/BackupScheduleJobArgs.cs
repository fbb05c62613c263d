namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>Tells a recurring run which schedule it is producing an archive for.</summary>
/// <param name="ScheduleId">The schedule whose archive to produce.</param>
/// <param name="DeferralCount">
/// How many times this run has been postponed because something else was already running.
/// </param>
public sealed record BackupScheduleJobArgs(Guid ScheduleId, int DeferralCount = 0);
