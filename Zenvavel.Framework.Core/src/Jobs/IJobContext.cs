namespace Zenvavel.Framework.Core.Jobs;

/// <summary>Describes the current run of a job.</summary>
public interface IJobContext
{
    string JobId { get; }

    string JobName { get; }

    /// <summary>The 1-based number of this run.</summary>
    int Attempt { get; }

    /// <summary>How many runs the job is allowed in all, the first included.</summary>
    int MaxAttempts { get; }

    string? RecurringJobId { get; }

    /// <summary>True when no retry follows this run if it fails.</summary>
    bool IsLastAttempt => Attempt >= MaxAttempts;
}
