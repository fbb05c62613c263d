namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>Runs the handlers registered for a filter's runtime type and returns the same filter.</summary>
public interface IFilterPipeline
{
    ValueTask<TFilter> ApplyAsync<TFilter>(TFilter filter, CancellationToken cancellationToken = default)
        where TFilter : class, IFilter;
}
