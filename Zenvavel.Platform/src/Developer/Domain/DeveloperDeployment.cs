using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Developer.Domain;

/// <summary>
/// One row per deployment a developer token attempted, whatever the outcome.
/// </summary>
public sealed class DeveloperDeployment : Entity
{
    /// <summary>The token used, when known.</summary>
    public Guid? TokenId { get; set; }

    /// <summary>The token's name at the time, copied so the history reads correctly later.</summary>
    public string? TokenName { get; set; }

    /// <summary>Whether this was an <c>upload</c> or a lifecycle <c>update</c>.</summary>
    public required string Kind { get; set; }

    /// <summary>The package id, when it could be read.</summary>
    public string? PackageId { get; set; }

    /// <summary>The version installed, on an accepted upload.</summary>
    public string? Version { get; set; }

    /// <summary>The version it replaced, when the package was already installed.</summary>
    public string? PreviousVersion { get; set; }

    /// <summary>The signer that accepted it, when one did.</summary>
    public string? SignerFingerprint { get; set; }

    /// <summary>How it ended.</summary>
    public DeveloperDeploymentOutcome Outcome { get; set; }

    /// <summary>The refusal reason on a rejection; otherwise the lifecycle action or <c>null</c>.</summary>
    public string? Message { get; set; }

    /// <summary>The caller's IP address.</summary>
    public string? Ip { get; set; }

    /// <summary>When it happened, in UTC. Set at construction rather than by the database.</summary>
    public DateTimeOffset OccurredOnUtc { get; set; } = DateTimeOffset.UtcNow;
}
