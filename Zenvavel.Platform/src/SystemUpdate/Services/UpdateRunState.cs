/*
 * Keeps one update run's progress behind a lock. A run or restart may begin only from Idle or
 * Failed, later steps overwrite the snapshot through Report or Fail, and readers get the latest
 * immutable record.
 */
namespace Zenvavel.Platform.Features.SystemUpdate.Services;

public sealed record UpdateProgress(
    UpdateStage Stage,
    int Percent,
    string Message,
    string? Version,
    string? Error,
    DateTime UpdatedAtUtc);

/// <summary>
/// Tracks the single in-flight update in memory.
/// </summary>
public sealed class UpdateRunState
{
    private readonly object _gate = new();
    private UpdateProgress _current = new(UpdateStage.Idle, 0, string.Empty, null, null, DateTime.UtcNow);

    public UpdateProgress Current
    {
        get
        {
            lock (_gate)
                return _current;
        }
    }

    /// <summary>False when another update is already running; one run at a time.</summary>
    public bool TryStart(string? version)
    {
        lock (_gate)
        {
            if (_current.Stage is not (UpdateStage.Idle or UpdateStage.Failed))
                return false;

            // Starts at Downloading and 0% with a fixed message, clearing any earlier error.
            _current = new UpdateProgress(UpdateStage.Downloading, 0, "در حال آماده‌سازی بروزرسانی…", version, null, DateTime.UtcNow);
            return true;
        }
    }

    public bool TryStartRestart(string message)
    {
        lock (_gate)
        {
            if (_current.Stage is not (UpdateStage.Idle or UpdateStage.Failed))
                return false;

            // Goes straight to WaitingRestart at 100% and keeps the previous snapshot's version.
            _current = new UpdateProgress(UpdateStage.WaitingRestart, 100, message, _current.Version, null, DateTime.UtcNow);
            return true;
        }
    }

    /// <summary>
    /// Does not check the current stage. Percent is clamped, so 120 becomes 100 and -5 becomes 0,
    /// and any error is cleared.
    /// </summary>
    public void Report(UpdateStage stage, int percent, string message)
    {
        lock (_gate)
            _current = _current with { Stage = stage, Percent = Math.Clamp(percent, 0, 100), Message = message, Error = null, UpdatedAtUtc = DateTime.UtcNow };
    }

    /// <summary>
    /// Keeps percent and version and stores the text as both message and error.
    /// </summary>
    public void Fail(string error)
    {
        lock (_gate)
            _current = _current with { Stage = UpdateStage.Failed, Message = error, Error = error, UpdatedAtUtc = DateTime.UtcNow };
    }
}
