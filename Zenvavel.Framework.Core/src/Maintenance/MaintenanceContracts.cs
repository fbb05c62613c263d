using System.Net;

namespace Zenvavel.Framework.Core.Maintenance;

/// <summary>Reads the site's current maintenance policy.</summary>
public interface IMaintenancePolicyProvider
{
    ValueTask<MaintenancePolicy> GetPolicyAsync(CancellationToken cancellationToken = default);
}

/// <summary>A provider's vote on whether a request may pass while the site is held.</summary>
public enum MaintenanceBypassDecision
{
    /// <summary>No opinion: the next provider, then the policy's own lists, decide.</summary>
    Neutral,
    Allow,
    Deny,
}

/// <summary>What a bypass provider knows about the request.</summary>
public sealed class MaintenanceBypassContext
{
    public required string Path { get; init; }

    public required string Method { get; init; }

    public MaintenanceMode Mode { get; init; }

    public IPAddress? ClientIp { get; init; }

    public bool IsAuthenticated { get; init; }

    public string? UserName { get; init; }

    public required IServiceProvider Services { get; init; }
}

/// <summary>Lets a module decide, ahead of the policy lists, whether a request passes maintenance.</summary>
public interface IMaintenanceBypassProvider
{
    string Name { get; }

    /// <summary>Lower runs first.</summary>
    int Order { get; }

    ValueTask<MaintenanceBypassDecision> EvaluateAsync(MaintenanceBypassContext context, CancellationToken cancellationToken = default);
}

/// <summary>The bypass providers in the order they are asked.</summary>
public interface IMaintenanceBypassRegistry
{
    IReadOnlyList<IMaintenanceBypassProvider> Providers { get; }

    bool IsEmpty { get; }
}
