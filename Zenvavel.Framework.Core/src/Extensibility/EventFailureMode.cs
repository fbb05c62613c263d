namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>What a failing hook handler does to the rest of the run.</summary>
public enum EventFailureMode
{
    /// <summary>The failure is rethrown and later handlers do not run.</summary>
    Propagate,

    /// <summary>The failure is logged, the handler's contribution is skipped and the run goes on.</summary>
    LogAndContinue
}
