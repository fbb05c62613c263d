namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>
/// A filter carrying one value that handlers may replace. A failing handler is logged and skipped,
/// so a broken contribution leaves the value as the previous handlers left it.
/// </summary>
public abstract class ValueFilter<TValue>(TValue value) : IFilter
{
    public TValue Value { get; set; } = value;

    public virtual EventFailureMode FailureMode => EventFailureMode.LogAndContinue;
}
