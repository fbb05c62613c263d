namespace Zenvavel.Framework.Core.Extensibility;

public static class FilterPipelineExtensions
{
    /// <summary>Applies a value filter and returns the value the handlers left in it.</summary>
    public static async ValueTask<TValue> ApplyValueAsync<TValue>(
        this IFilterPipeline pipeline,
        ValueFilter<TValue> filter,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(filter);

        var applied = await pipeline.ApplyAsync(filter, cancellationToken).ConfigureAwait(false);
        return applied.Value;
    }
}
