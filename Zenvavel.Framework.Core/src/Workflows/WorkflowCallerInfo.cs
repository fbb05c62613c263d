namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Who is driving a run over the web.</summary>
public sealed class WorkflowCallerInfo
{
    public string? IpAddress { get; init; }

    public string? UserAgent { get; init; }

    public string? Culture { get; init; }
}
