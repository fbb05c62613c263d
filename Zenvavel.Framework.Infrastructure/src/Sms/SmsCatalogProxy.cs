using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// Turns a call on an SMS catalog interface into a call on <see cref="ISmsService"/>.
///
/// <para>
/// <b>What this buys the module.</b> The module gets something it can inject and call:
/// <c>catalog.OnExpire(user.Id, order.Number, order.ExpiresAt, "http://...")</c>. It does
/// not build a <see cref="SmsSendRequest"/>, it does not know a template code exists, and
/// it does not change when the message or the sender does.
/// </para>
///
/// <para>
/// <b>Why it stays thin.</b> Everything decided here is decided from the interface alone,
/// not from code that runs on a send: which method is which message, which parameter is
/// the recipient and how it is to be read, what the return type means. The proxy reads
/// the arguments, builds the request, and awaits the one send service. A catalog is not a
/// second place where messages are implemented — delivery, retries and persistence live
/// where they always have.
/// </para>
///
/// <para>
/// <b>Why the proxy is public.</b> <see cref="DispatchProxy"/> generates a type that derives
/// from it, so it must be reachable from the generated assembly. Consuming code never names
/// it — catalogs are injected as their interface type.
/// </para>
/// </summary>
public class SmsCatalogProxy : DispatchProxy
{
    /// <summary>
    /// These are set by Initialize right after DispatchProxy.Create. The proxy needs a
    /// parameterless constructor, so they cannot be constructor arguments.
    /// </summary>
    private SmsCatalogPlan? _plan;
    private IServiceProvider? _services;

    internal void Initialize(SmsCatalogPlan plan, IServiceProvider services)
    {
        _plan = plan;
        _services = services;
    }

    /// <inheritdoc />
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(targetMethod);

        // ToString, GetHashCode and Equals are inherited from Object, so the proxy has to
        // answer them itself.
        if (targetMethod.DeclaringType == typeof(object))
        {
            return InvokeObjectMethod(targetMethod, args);
        }

        // Only methods collected by Build are found. Anything else fails at call time.
        var plan = _plan!.Find(targetMethod)
            ?? throw new NotSupportedException(
                $"{targetMethod.Name} is not a declared message on {_plan!.CatalogType.Name}.");

        // A parameterless method can arrive with null args.
        var values = args ?? [];

        // With no token parameter, or no token in its slot, the send runs with
        // CancellationToken.None.
        var cancellationToken = plan.CancellationTokenIndex >= 0 && values[plan.CancellationTokenIndex] is CancellationToken token
            ? token
            : CancellationToken.None;

        // The service is resolved on every call from the provider given at Initialize, which is
        // the resolving scope's provider.
        var send = _services!.GetRequiredService<ISmsService>()
            .SendAsync(BuildRequest(plan, values), cancellationToken);

        // ResultOfReceipt hands back the service task unchanged because its type already matches
        // the declared return. The other kinds wrap it.
        return plan.ReturnKind switch
        {
            SmsCatalogReturnKind.ResultOfReceipt => send,
            SmsCatalogReturnKind.Receipt => AsReceiptAsync(send, plan.Signature),
            SmsCatalogReturnKind.Result => AsResultAsync(send),
            _ => AsTaskAsync(send)
        };
    }

    private static SmsSendRequest BuildRequest(SmsCatalogMethodPlan plan, object?[] args)
    {
        var parameters = new List<SmsParameterValue>(plan.Parameters.Count);
        foreach (var parameter in plan.Parameters)
        {
            parameters.Add(new SmsParameterValue(parameter.Name, SmsParameters.Format(args[parameter.Index])));
        }

        return new SmsSendRequest
        {
            Recipients = plan.RecipientIndex >= 0 && args[plan.RecipientIndex] is string recipient
                && !string.IsNullOrWhiteSpace(recipient)
                    ? [recipient]
                    : [],
            UserId = plan.UserIdIndex >= 0 && args[plan.UserIdIndex] is Guid userId ? userId : null,
            TemplateCode = plan.TemplateCode,
            Parameters = parameters,
            Priority = plan.Priority,
            SendAtUtc = plan.SendAtIndex >= 0 && args[plan.SendAtIndex] is SmsSendAt sendAt
                ? sendAt.AtUtc
                : null
        };
    }

    private object InvokeObjectMethod(MethodInfo method, object?[]? args) => method.Name switch
    {
        nameof(GetHashCode) => RuntimeHelpers.GetHashCode(this),
        nameof(Equals) => ReferenceEquals(this, args is { Length: >= 1 } ? args[0] : null),
        nameof(ToString) => _plan!.CatalogType.Name,
        _ => throw new NotSupportedException(
            $"{method.Name} is not supported on an SMS catalog proxy.")
    };

    private static async Task<SmsReceipt> AsReceiptAsync(Task<Result<SmsReceipt>> send, string signature)
    {
        var result = await send.ConfigureAwait(false);

        // A module that declared the receipt has asked what a refusal means, and a refusal
        // is an exception: the receipt has no value to stand in for it, and returning one
        // anyway would hand back something that looks sent.
        if (!result.IsSuccess)
        {
            throw new SmsSendException($"{signature} could not be queued: {result.Error.Message}", result.Error);
        }

        return result.Value!;
    }

    private static async Task<Result> AsResultAsync(Task<Result<SmsReceipt>> send)
    {
        var result = await send.ConfigureAwait(false);

        // A failure keeps the service's Error, and a success drops the receipt.
        return result.IsSuccess ? Result.Success() : Result.Failure(result.Error);
    }

    // Awaiting the send and dropping its outcome keeps the declared return type a plain
    // Task a module can await or fire and forget.
    private static async Task AsTaskAsync(Task<Result<SmsReceipt>> send)
    {
        // A refused send completes normally here. Only an exception from the send faults the task.
        await send.ConfigureAwait(false);
    }
}

/// <summary>A send that was refused, for a catalog method that declared the receipt.</summary>
public sealed class SmsSendException : Exception
{
    public SmsSendException(string message, Error error) : base(message) => Error = error;

    public Error Error { get; }
}
