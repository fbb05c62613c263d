namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Section <c>Zenvavel:Workflows</c>.</summary>
public sealed class WorkflowOptions
{
    /// <summary>The workflow engine runs only when switched on.</summary>
    public bool Enabled { get; set; }

    /// <summary>How many compiled versions are cached before the cache is cleared.</summary>
    public int CompiledCacheSize { get; set; } = 100;

    /// <summary>How long finished runs are kept.</summary>
    public TimeSpan CompletedRetention { get; set; } = TimeSpan.FromDays(30);

    public int PurgeBatchSize { get; set; } = 500;

    /// <summary>The most rows one retention pass deletes.</summary>
    public int PurgePassLimit { get; set; } = 10_000;
}
