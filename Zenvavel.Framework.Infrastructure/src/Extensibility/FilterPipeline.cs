/*
 * Runs every registered handler for a filter in sequence and returns the same filter instance,
 * which the handlers change in place. ApplyAsync looks up or builds a dispatch delegate for the
 * filter's runtime type by closing DispatchCoreAsync over that type. It caches the delegate in a
 * static map that all pipeline instances share. Each call resolves handlers fresh from the service
 * provider, sorts them into a fixed order and awaits them one at a time. A per-handler or
 * per-filter failure mode decides whether a handler's exception stops the run or is logged and
 * skipped.
 */
using System.Collections.Concurrent;
using System.Reflection;

using Zenvavel.Framework.Core.Events;
using Zenvavel.Framework.Core.Extensibility;

namespace Zenvavel.Framework.Infrastructure.Extensibility;

/// <summary>Filter dispatcher with deterministic, await-serial handler execution.</summary>
/// <remarks>
/// The public service remains strongly typed. An internal dispatch delegate is cached per concrete
/// filter type. Handlers are resolved on each call and run one at a time, sorted by order, stable
/// handler name, then registration index.
/// </remarks>
internal sealed class FilterPipeline : IFilterPipeline
{
    /// <summary>
    /// Generic method definition that ApplyAsync closes once for each runtime filter type.
    /// </summary>
    private static readonly MethodInfo DispatchCoreMethod = typeof(FilterPipeline)
        .GetMethod(nameof(DispatchCoreAsync), BindingFlags.Static | BindingFlags.NonPublic)!;

    /// <summary>
    /// Keyed by runtime type, so a derived filter passed as its base type still gets a plan closed
    /// over the derived type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, DispatchDelegate> DispatchPlans = new();
    /// <summary>
    /// Caches the name strings GetHandlerName builds, so each handler type's name is computed once.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, string> HandlerNames = new();

    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<FilterPipeline> _logger;

    public FilterPipeline(IServiceProvider serviceProvider, ILogger<FilterPipeline> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async ValueTask<TFilter> ApplyAsync<TFilter>(
        TFilter filter,
        CancellationToken cancellationToken = default)
        where TFilter : class, IFilter
    {
        ArgumentNullException.ThrowIfNull(filter);

        cancellationToken.ThrowIfCancellationRequested();

        // The key is filter.GetType() rather than TFilter, so ApplyAsync<BaseFilter>(new
        // DerivedFilter()) dispatches to IFilterHandler<DerivedFilter> handlers.
        var dispatch = DispatchPlans.GetOrAdd(
            filter.GetType(),
            static filterType => DispatchCoreMethod
                .MakeGenericMethod(filterType)
                .CreateDelegate<DispatchDelegate>());

        await dispatch(this, filter, cancellationToken).ConfigureAwait(false);

        // The same instance comes back; all handler effects are mutations on it.
        return filter;
    }

    private static async ValueTask DispatchCoreAsync<TFilter>(
        FilterPipeline pipeline,
        IFilter filter,
        CancellationToken cancellationToken)
        where TFilter : IFilter
    {
        // The filter-level mode is checked before handlers are resolved, so an unsupported value
        // throws even when no handler is registered.
        var filterFailureMode = filter.FailureMode;
        EnsureValidFailureMode(filterFailureMode, filter.GetType());

        // registrationIndex is each handler's position in the GetServices sequence and serves as
        // the final sort tiebreak.
        var executions = pipeline._serviceProvider
            .GetServices<IFilterHandler<TFilter>>()
            .Select((handler, registrationIndex) => new HandlerExecution<TFilter>(
                handler,
                handler.Order,
                registrationIndex,
                GetHandlerName(handler.GetType())))
            .ToArray();

        if (executions.Length == 0)
            return;

        if (executions.Length > 1)
        {
            // Sorting is by Order ascending, then by ordinal name, then by registration index,
            // because Array.Sort is not stable. For example, two instances of one handler type
            // with Order 5 run in registration order, ahead of any handler with Order 6.
            Array.Sort(executions, static (left, right) =>
            {
                var order = left.Order.CompareTo(right.Order);
                if (order != 0)
                    return order;

                var stableName = StringComparer.Ordinal.Compare(left.StableName, right.StableName);
                return stableName == 0
                    ? left.RegistrationIndex.CompareTo(right.RegistrationIndex)
                    : stableName;
            });
        }

        // This cast succeeds because the plan was closed over the filter's own runtime type.
        var typedFilter = (TFilter)filter;

        foreach (var execution in executions)
        {
            // A cancellation between handlers stops the remaining ones without logging an error.
            cancellationToken.ThrowIfCancellationRequested();

            // A handler's own non-null FailureMode overrides the filter's. Each resulting mode is
            // validated before that handler runs.
            var failureMode = execution.Handler.FailureMode ?? filterFailureMode;
            EnsureValidFailureMode(failureMode, filter.GetType(), execution.Handler.GetType());

            // The catch filter lets an OperationCanceledException through unlogged only when this
            // call's token is cancelled. Cancellations from other sources are handled like any
            // other failure.
            try
            {
                await execution.Handler.HandleAsync(typedFilter, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException
                                              || !cancellationToken.IsCancellationRequested)
            {
                // Nothing is rolled back. Changes a failing handler made to the filter before
                // throwing stay in place under either mode.
                if (failureMode == EventFailureMode.Propagate)
                {
                    pipeline._logger.LogError(
                        exception,
                        "Filter handler {HandlerType} failed while applying {FilterType}; pipeline stopped.",
                        execution.Handler.GetType().Name,
                        filter.GetType().Name);

                    // A bare rethrow keeps the original stack trace and skips all later handlers.
                    throw;
                }

                pipeline._logger.LogError(
                    exception,
                    "Filter handler {HandlerType} failed while applying {FilterType}; its contribution was skipped.",
                    execution.Handler.GetType().Name,
                    filter.GetType().Name);
            }
        }
    }

    /// <summary>
    /// The name takes the form "AssemblyName:Namespace.TypeName" and falls back to Name when
    /// FullName is null, as for some generic parameter types.
    /// </summary>
    private static string GetHandlerName(Type handlerType)
    {
        return HandlerNames.GetOrAdd(
            handlerType,
            static type => $"{type.Assembly.GetName().Name}:{type.FullName ?? type.Name}");
    }

    /// <summary>
    /// Only Propagate and LogAndContinue pass. Any other value, such as an undefined integer cast
    /// to the enum, throws and names the filter and, when given, the handler.
    /// </summary>
    private static void EnsureValidFailureMode(
        EventFailureMode failureMode,
        Type filterType,
        Type? handlerType = null)
    {
        if (failureMode is EventFailureMode.Propagate or EventFailureMode.LogAndContinue)
            return;

        var subject = handlerType is null
            ? $"filter '{filterType.FullName}'"
            : $"handler '{handlerType.FullName}' for filter '{filterType.FullName}'";

        throw new InvalidOperationException(
            $"The {subject} returned unsupported failure mode value '{(int)failureMode}'.");
    }

    /// <summary>
    /// Order is read once per handler at resolution time, so the sort works on fixed values.
    /// </summary>
    private readonly record struct HandlerExecution<TFilter>(
        IFilterHandler<TFilter> Handler,
        int Order,
        int RegistrationIndex,
        string StableName)
        where TFilter : IFilter;

    /// <summary>
    /// Its signature matches the closed DispatchCoreAsync. The pipeline is passed explicitly
    /// because that method is static.
    /// </summary>
    private delegate ValueTask DispatchDelegate(
        FilterPipeline pipeline,
        IFilter filter,
        CancellationToken cancellationToken);
}
