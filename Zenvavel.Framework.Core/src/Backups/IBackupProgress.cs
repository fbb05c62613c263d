namespace Zenvavel.Framework.Core.Backups;

/// <summary>Receives the progress of a backup or restore run.</summary>
public interface IBackupProgress
{
    /// <summary>The run's stage and overall percent, with a message a screen can show; a blank message keeps the last one.</summary>
    void Report(BackupStage stage, int percent, string message);

    /// <summary>Stage and percent together with how far the current item has got.</summary>
    void Report(BackupStage stage, int percent, string message, long processed, long total)
    {
        Report(stage, percent, message);
        ReportItem(processed, total, message);
    }

    /// <summary>How far the current item has got; a total of 0 or less is unknown.</summary>
    void ReportItem(long processed, long total, string message);

    /// <summary>Adds a line to the run's log.</summary>
    void Log(string message);
}
