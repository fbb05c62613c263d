using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hangfire.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

/// <summary>
/// Hangfire's entry point for every Zenvavel job: the single <see cref="ExecuteAsync"/> method it
/// invokes is responsible for resolving the job type from its registered name, constructing it
/// from the container, deserializing the persisted argument, hand it to the work, and dispose of
/// whatever is disposable afterwards.
/// </summary>
/// <remarks>
/// A <see cref="JobPerSiteAttribute"/> job is fanned out across every site rather than run once,
/// unless the job carries a target site, in which case that site is entered and the job runs once.
/// </remarks>
public sealed class JobDispatcher
{
    private readonly IServiceProvider _services;
    private readonly JobTypeResolver _resolver;
    private readonly ILogger<JobDispatcher> _logger;

    public JobDispatcher(IServiceProvider services, JobTypeResolver resolver, ILogger<JobDispatcher> logger)
    {
        _services = services;
        _resolver = resolver;
        _logger = logger;
    }

    /// <summary>
    /// Invoked by Hangfire as the persisted job's stored entry point. Resolves the concrete type
    /// from <paramref name="jobName"/> rather than deserializing a CLR type name out of the job
    /// row, so a persisted job keeps working across the product's own renames.
    /// </summary>
    [DisplayName("{0}")]
    public async Task ExecuteAsync(string jobName, string? payload, PerformContext performContext, CancellationToken cancellationToken)
    {
        // A blank name is rejected before any type lookup, so a bad job row fails here rather than
        // inside the resolver.
        ArgumentException.ThrowIfNullOrWhiteSpace(jobName);

        Type jobType = _resolver.Resolve(jobName);
        IJobContext context = Zenvavel.Framework.Infrastructure.Jobs.Hangfire.JobContext.From(performContext, jobName);
        // Reflection runs once per job type. Under a race, GetOrAdd may call Describe more than
        // once, but every call builds an equivalent invoker.
        JobInvoker invoker = Invokers.GetOrAdd(jobType, Describe);

        ISiteScopeFactory? siteScopes = _services.GetService<ISiteScopeFactory>();
        // Yields null when performContext is null or no site id was stored, and the job then runs
        // without a site.
        int? targetSite = performContext?.GetJobParameter<int?>("ZenvavelSiteId");

        // A stored site id wins over per-site fan-out: a per-site job carrying one runs once, not
        // across every site.
        if (siteScopes is not null && targetSite is int tenant)
        {
            siteScopes.Enter(_services, tenant);
        }
        else if (siteScopes is not null && jobType.IsDefined(typeof(JobPerSiteAttribute), inherit: false))
        {
            // Each site gets its own service provider and token. The return keeps the job from
            // also running once more outside any site.
            await siteScopes
                .ForEachSiteAsync(
                    (siteServices, token) => RunAsync(siteServices, jobType, invoker, payload, context, token),
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Reached when no site scope factory is registered, when a target site was given, or when
        // the job is not per-site.
        await RunAsync(_services, jobType, invoker, payload, context, cancellationToken).ConfigureAwait(false);
    }

    private async Task RunAsync(
        IServiceProvider scopedServices,
        Type jobType,
        JobInvoker invoker,
        string? payload,
        IJobContext context,
        CancellationToken cancellationToken)
    {
        // Constructor arguments come from the provider passed in, which may be per site, so the
        // job type itself need not be registered.
        object instance = ActivatorUtilities.CreateInstance(scopedServices, jobType);
        try
        {
            // A parameterless job, or a null payload, gets a null argument. Web defaults match
            // JSON property names case-insensitively and in camel case.
            object? argument = invoker.ArgumentType is not null && payload is not null
                ? JsonSerializer.Deserialize(payload, invoker.ArgumentType, SerializerOptions)
                : null;

            _logger.LogDebug(
                "Running job {JobName} ({JobId}), attempt {Attempt} of {MaxAttempts}.",
                context.JobName,
                context.JobId,
                context.Attempt,
                context.MaxAttempts);

            await invoker.InvokeAsync(instance, argument, context, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The instance is created outside the container's disposal tracking, so it is
            // released here.
            if (instance is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            }
            else if (instance is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// Static, so the cache is shared by every dispatcher instance in the process, not rebuilt per
    /// scope.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, JobInvoker> Invokers = new();

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Picks whichever of the two job shapes <paramref name="jobType"/> implements and reflects the
    /// <c>ExecuteAsync</c> overload it needs, once per type rather than once per invocation - it is
    /// cached in <see cref="Invokers"/>. The argument-taking overload's <c>TArgs</c> is read off the
    /// implemented interface rather than the class.
    /// </summary>
    private static JobInvoker Describe(Type jobType)
    {
        // IJob is checked first. A type implementing both shapes runs as IJob, and its payload is
        // never deserialized.
        if (typeof(IJob).IsAssignableFrom(jobType))
        {
            MethodInfo method = typeof(IJob).GetMethod(nameof(IJob.ExecuteAsync))!;

            return new JobInvoker(
                ArgumentType: null,
                Invoke: (instance, _, context, cancellationToken) =>
                    (Task)method.Invoke(instance, [context, cancellationToken])!);
        }

        // If a type implements IJob<> more than once, only the first interface GetInterfaces
        // returns is used.
        Type? argumentJobInterface = Array.Find(
            jobType.GetInterfaces(),
            static candidate => candidate.IsGenericType
                && candidate.GetGenericTypeDefinition() == typeof(IJob<>));

        if (argumentJobInterface is null)
        {
            throw new InvalidOperationException(
                $"'{jobType.FullName}' is queued as a job but implements neither {nameof(IJob)} nor {nameof(IJob)}<TArgs>.");
        }

        Type argumentType = argumentJobInterface.GetGenericArguments()[0];
        // Looked up by name on the closed interface, which works because both shapes name the
        // method ExecuteAsync.
        MethodInfo genericMethod = argumentJobInterface.GetMethod(nameof(IJob.ExecuteAsync))!;

        return new JobInvoker(
            ArgumentType: argumentType,
            Invoke: (instance, argument, context, cancellationToken) =>
                (Task)genericMethod.Invoke(instance, [argument, context, cancellationToken])!);
    }

    private sealed record JobInvoker(Type? ArgumentType, Func<object, object?, IJobContext, CancellationToken, Task> Invoke)
    {
        public async Task InvokeAsync(object instance, object? argument, IJobContext context, CancellationToken cancellationToken)
        {
            try
            {
                // Only exceptions thrown before the method returns its task arrive wrapped. Faults
                // inside the returned task surface unwrapped when it is awaited.
                await Invoke(instance, argument, context, cancellationToken).ConfigureAwait(false);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Reflection wraps a job's own exception; unwrap it so Hangfire's retry filter and
                // the dashboard both see the exception the job actually threw, not the wrapper.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
