/*
 * Takes observed hosts and schemes, either of which may be null, and flags completion.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface ISiteSightingReporter
{
    bool IsCompleted { get; }

    void Observe(string? host, string? scheme);
}
