/*
 * Shared do-nothing IBackupProgress; the private constructor leaves Instance as its only object.
 */
namespace Zenvavel.Framework.Core.Backups;

/// <summary>Progress that goes nowhere, for runs nobody watches.</summary>
public sealed class NullBackupProgress : IBackupProgress
{
    public static NullBackupProgress Instance { get; } = new();

    private NullBackupProgress()
    {
    }

    /// <summary>
    /// The interface's five-argument Report calls this and ReportItem, so it too does nothing.
    /// </summary>
    public void Report(BackupStage stage, int percent, string message)
    {
    }

    public void ReportItem(long processed, long total, string message)
    {
    }

    public void Log(string message)
    {
    }
}
