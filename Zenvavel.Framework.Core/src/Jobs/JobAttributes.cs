namespace Zenvavel.Framework.Core.Jobs;

/// <summary>The stable name a job is stored under; it survives renames of the job's type.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class JobNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>The name shown to people for a job.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class JobDisplayNameAttribute(string displayName) : Attribute
{
    public string DisplayName { get; } = displayName;
}

/// <summary>The queue a job runs on when the caller names none.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class JobQueueAttribute(string queue) : Attribute
{
    public string Queue { get; } = queue;
}

/// <summary>Overrides the configured retry policy for a job type.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class JobRetryAttribute : Attribute
{
    /// <summary>Runs allowed in all, the first included.</summary>
    public int Attempts { get; set; } = 1;

    /// <summary>Delays before each retry; empty keeps the configured ones.</summary>
    public int[] DelaysInSeconds { get; set; } = [];
}

/// <summary>At most one run of the job at a time.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class JobSingletonAttribute : Attribute
{
    /// <summary>How long a second run waits for the first to finish before it fails.</summary>
    public int TimeoutSeconds { get; set; } = 60;
}

/// <summary>The job runs once for every site rather than once in all.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class JobPerSiteAttribute : Attribute;
