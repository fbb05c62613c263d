namespace Zenvavel.Framework.Core.Jobs;

/// <summary>A durable job without arguments, run through <see cref="IJobService"/>.</summary>
public interface IJob
{
    Task ExecuteAsync(IJobContext context, CancellationToken cancellationToken);
}

/// <summary>A durable job that receives a serialized argument.</summary>
public interface IJob<in TArgs>
{
    Task ExecuteAsync(TArgs args, IJobContext context, CancellationToken cancellationToken);
}
