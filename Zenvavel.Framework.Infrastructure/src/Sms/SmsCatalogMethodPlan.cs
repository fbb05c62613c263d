#nullable enable
namespace Zenvavel.Framework.Infrastructure.Sms;

using Zenvavel.Framework.Core.Sms;

/// <summary>
/// One parameter of a <c>[SmsTemplateRequest]</c> interface method's template plan.
/// </summary>
internal sealed record SmsCatalogParameterPlan(int Index, string Name);

/// <summary>
/// One <c>[SmsTemplateRequest]</c> interface method's fully resolved template plan.
/// </summary>
internal sealed record SmsCatalogMethodPlan
{
    /// <summary>The template serial code to use - the explicit code, or derived from the method name.</summary>
    public required string TemplateCode { get; init; }

    /// <summary>The declared priority.</summary>
    public required SmsPriority Priority { get; init; }

    /// <summary>How the returned <c>Task</c> behaves.</summary>
    public required SmsCatalogReturnKind ReturnKind { get; init; }

    /// <summary>The member whose <c>ToReference()</c> supplies the one recipient for a <c>Task&lt;SmsSendOutcome&gt;</c> method.</summary>
    public int RecipientIndex { get; init; } = -1;

    /// <summary>The Guid user id for a one-off (<c>Task&lt;SmsReceipt&gt;</c>) method.</summary>
    public int UserIdIndex { get; init; } = -1;

    /// <summary>The optional <c>DateTimeOffset? sendAt</c> for a one-off method.</summary>
    public int SendAtIndex { get; init; } = -1;

    /// <summary>The optional <c>CancellationToken</c> (not a template parameter).</summary>
    public int CancellationTokenIndex { get; init; } = -1;

    /// <summary>The template parameters, in order - name + position.</summary>
    public required IReadOnlyList<SmsCatalogParameterPlan> Parameters { get; init; }

    /// <summary>A canonical string of the method's shape.</summary>
    public required string Signature { get; init; }
}
