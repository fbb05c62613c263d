#nullable enable
namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// The arguments of a background job that sends a batch of queued SMS messages, identified by their ids.
/// </summary>
public sealed record SendSmsBatchJobArgs(IReadOnlyList<Guid> MessageIds);
