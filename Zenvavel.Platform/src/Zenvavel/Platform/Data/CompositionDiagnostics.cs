namespace Zenvavel.Platform.Data;

/// <summary>
/// Reports — instead of silently swallowing — a failure while the composition roots read
/// configuration at startup.
///
/// Those reads are *deliberately* defensive: a fresh install has no configuration database yet,
/// and composition must still produce working defaults rather than crash. But a genuine
/// misconfiguration or outage (an unresolvable localization backend, a malformed connection
/// string) would otherwise be indistinguishable from "no data". The fallback is correct; the
/// silence is what this type removes.
/// </summary>
/// <remarks>
/// There is no logger: these run before one is composed, and writing to stderr is the only sink
/// that cannot itself fail at this point. The message leads with what could not be read, so an
/// operator can see the fallback in effect.
/// </remarks>
internal static class CompositionDiagnostics
{
    public static void Report(string what, Exception exception)
    {
        // The message gives only the exception type and message, with no stack trace, so each
        // failure fits on one stderr line.
        Console.Error.WriteLine(
            $"[zenvavel] Could not read {what} during startup; continuing with the safe default. " +
            $"{exception.GetType().Name}: {exception.Message}");
    }
}
