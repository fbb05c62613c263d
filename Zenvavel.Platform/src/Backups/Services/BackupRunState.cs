using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>What a backup or a restore is doing right now, for every screen that asks.</summary>
/// <remarks>
/// The run keeps its account itself, so a screen that comes up later — the same tab an hour
/// later, or any tab at all — reads it back and draws it, and a run that finished while nobody
/// was looking still says so.
/// </remarks>
public sealed class BackupRunState : IBackupProgress
{
    /// <summary>
    /// Past this count the oldest lines are dropped, so a long run keeps only its latest 200 lines
    /// in memory and in every snapshot.
    /// </summary>
    private const int MaxLogLines = 200;

    /// <summary>
    /// Only writes take the gate; readers load the volatile snapshot and never see a half-built
    /// one, because each write replaces the whole record.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<string> _log = [];
    private volatile BackupProgressSnapshot _current = BackupProgressSnapshot.Idle;

    /// <summary>What the run is doing right now.</summary>
    public BackupProgressSnapshot Current => _current;

    /// <summary>Whether a run is still moving.</summary>
    public bool IsRunning => _current.IsRunning;

    /// <summary>
    /// Records the run as starting, or says it cannot because one is already moving.
    /// </summary>
    /// <remarks>
    /// False on a busy site — archiving a live site while files are being unpacked under it
    /// is how one of them ends up half one archive and half the other.
    /// </remarks>
    public bool TryStart(string message)
    {
        // The check and the switch to Starting happen under one lock, so two callers racing here
        // never both get true.
        using var scope = _gate.EnterScope();
        if (_current.IsRunning)
        {
            return false;
        }

        // The previous run's lines go at the start of a new run, not at its end, so a finished run
        // stays readable until another begins.
        _log.Clear();
        _current = BackupProgressSnapshot.Idle with
        {
            Stage = BackupStage.Starting,
            Percent = 0,
            Message = message,
            Detail = string.Empty,
            Error = null,
            RecordId = null,
            Log = Array.Empty<string>(),
            UpdatedAtUtc = DateTime.UtcNow,
        };
        return true;
    }

    /// <summary>Points the account at the archive once it has been started.</summary>
    ///
    /// <remarks>
    /// It cannot be known when the run starts — this exists before the archive does, since a
    /// screen that begins a run has to poll for it before that.
    /// </remarks>
    public void Attach(Guid recordId)
    {
        lock (_gate)
        {
            _current = _current with
            {
                RecordId = recordId,
                UpdatedAtUtc = DateTime.UtcNow,
            };
        }
    }

    /// <inheritdoc />
    public void Report(BackupStage stage, int percent, string message)
    {
        lock (_gate)
        {
            // An out-of-range percent is clamped, e.g. 140 becomes 100 and -5 becomes 0; a blank
            // message keeps the previous one on screen.
            _current = _current with
            {
                Stage = stage,
                Percent = Math.Clamp(percent, 0, 100),
                Message = string.IsNullOrWhiteSpace(message) ? _current.Message : message,
                UpdatedAtUtc = DateTime.UtcNow,
            };
        }
    }

    /// <inheritdoc />
    public void ReportItem(long processed, long total, string message)
    {
        // With no known total only the count is shown, e.g. "files — 1,250" rather than "files —
        // 1,250 از 0".
        var detail = total > 0
            ? $"{message} — {processed:N0} از {total:N0}"
            : $"{message} — {processed:N0}";

        lock (_gate)
        {
            _current = _current with
            {
                Detail = detail,
                UpdatedAtUtc = DateTime.UtcNow,
            };
        }
    }

    /// <inheritdoc />
    public void Log(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        lock (_gate)
        {
            _log.Add(message);
            if (_log.Count > MaxLogLines)
            {
                _log.RemoveRange(0, _log.Count - MaxLogLines);
            }

            // The log is copied into a new array, so a snapshot already handed out never changes
            // as later lines arrive.
            _current = _current with
            {
                Log = [.. _log],
                UpdatedAtUtc = DateTime.UtcNow,
            };
        }
    }

    /// <inheritdoc />
    public void Complete(string message)
    {
        lock (_gate)
        {
            _current = _current with
            {
                Stage = BackupStage.Completed,
                Percent = 100,
                Message = message,
                Detail = string.Empty,
                Error = null,
                UpdatedAtUtc = DateTime.UtcNow,
            };
        }
    }

    /// <inheritdoc />
    public void Fail(string error)
    {
        lock (_gate)
        {
            // The error is appended even when it is blank, unlike in Log, so a failure always
            // leaves a trace at the end of the log.
            _log.Add(error);
            _current = _current with
            {
                Stage = BackupStage.Failed,
                Message = error,
                Error = error,
                Log = [.. _log],
                UpdatedAtUtc = DateTime.UtcNow,
            };
        }
    }

    /// <summary>Marks a run that is still moving as stopped.</summary>
    public void Release()
    {
        lock (_gate)
        {
            // A run that already completed or failed is left as it stands, so its message and
            // error survive the release.
            if (_current.IsRunning)
            {
                // Marked failed, so that a client polling at the moment the run lets go sees
                // that it stopped rather than the stage it was still saying.
                _current = _current with
                {
                    Stage = BackupStage.Failed,
                    UpdatedAtUtc = DateTime.UtcNow,
                };
            }
        }
    }
}
