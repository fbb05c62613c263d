using System.Globalization;

using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

/// <summary>
/// The Hangfire-backed <see cref="IJobContext"/> describing the current job execution.
/// </summary>
internal sealed record JobContext : IJobContext
{
    public required string JobId { get; init; }

    public required string JobName { get; init; }

    /// <summary>
    /// The defaults of 1 apply when there is no Hangfire execution.
    /// </summary>
    public int Attempt { get; init; } = 1;

    public int MaxAttempts { get; init; } = 1;

    public string? RecurringJobId { get; init; }

    /// <summary>
    /// Builds a context from the running Hangfire execution, reading the stored
    /// job parameters (<c>RetryCount</c>, <c>ZenvavelMaxAttempts</c>,
    /// <c>RecurringJobId</c>) so handlers see them as plain
    /// <see cref="IJobContext"/> properties.
    /// </summary>
    public static IJobContext From(global::Hangfire.Server.PerformContext context, string jobName)
    {
        if (context is null)
        {
            // Without a Hangfire execution there are no parameters to read.
            return new JobContext { JobId = string.Empty, JobName = jobName };
        }

        // RetryCount is 0 on the first run, giving Attempt 1. After two retries it is 2, giving
        // Attempt 3. Missing or unparsable values read as 0.
        var attempt = ReadInt(context, "RetryCount");
        // A missing value reads as 0, and Math.Max lifts it to 1, so a job without the parameter
        // reports attempt 1 of 1.
        var maxAttempts = ReadInt(context, "ZenvavelMaxAttempts");

        return new JobContext
        {
            JobId = context.BackgroundJob.Id,
            JobName = jobName,
            Attempt = attempt + 1,
            MaxAttempts = Math.Max(1, maxAttempts),
            RecurringJobId = ReadString(context, "RecurringJobId")
        };
    }

    private static int ReadInt(global::Hangfire.Server.PerformContext context, string name)
        => int.TryParse(ReadString(context, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    private static string? ReadString(global::Hangfire.Server.PerformContext context, string name)
    {
        try
        {
            var value = context.Connection.GetJobParameter(context.BackgroundJob.Id, name);
            // Hangfire stores parameters as JSON, so strings arrive quoted. Trimming turns "\"3\""
            // into "3". An empty value counts as absent.
            return string.IsNullOrEmpty(value) ? null : value.Trim('"');
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A parameter that cannot be read is treated as absent.
            return null;
        }
    }
}
