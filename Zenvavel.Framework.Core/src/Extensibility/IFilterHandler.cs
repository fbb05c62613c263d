namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>Changes a filter in place. Handlers run one at a time, by Order.</summary>
public interface IFilterHandler<TFilter>
    where TFilter : IFilter
{
    int Order { get; }

    /// <summary>Overrides the filter's failure mode for this handler; null keeps the filter's.</summary>
    EventFailureMode? FailureMode { get; }

    ValueTask HandleAsync(TFilter filter, CancellationToken cancellationToken = default);
}
