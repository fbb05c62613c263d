namespace Zenvavel.Framework.Core.Extensions;

/// <summary>The stages of an install, in order; a reported stage never moves back.</summary>
public enum ExtensionOperationStage
{
    Queued,
    Downloading,
    Verifying,
    Inspecting,
    Staged,
    AwaitingActivation,
    StoppingHost,
    Completed,
    Failed,
}

/// <summary>Where one install operation stands.</summary>
public sealed record ExtensionOperationSnapshot(
    Guid OperationId,
    ExtensionKind Kind,
    string? PackageId,
    string? Version,
    ExtensionOperationStage Stage,
    int Percent,
    string Message,
    string? Error,
    bool RolledBack,
    DateTime UpdatedAtUtc);
