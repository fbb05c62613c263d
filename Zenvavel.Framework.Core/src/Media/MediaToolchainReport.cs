namespace Zenvavel.Framework.Core.Media;

/// <summary>The outcome of a toolchain self-test: whether no step failed, each step, and how long it took.</summary>
public sealed record MediaToolchainReport(bool Succeeded, IReadOnlyList<MediaToolchainCheck> Checks, TimeSpan Elapsed);

/// <summary>One step of the self-test.</summary>
public sealed record MediaToolchainCheck(
    string Id,
    string Title,
    MediaToolchainCheckStatus Status,
    string Message,
    string? Detail = null);

public enum MediaToolchainCheckStatus
{
    Pass = 0,

    /// <summary>Works, with a caveat worth reading.</summary>
    Warn,

    Fail,

    /// <summary>Not run because an earlier step gave nothing to go on.</summary>
    Skipped
}
