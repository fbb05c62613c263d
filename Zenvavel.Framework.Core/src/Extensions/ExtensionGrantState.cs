using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Core.Extensions;

/// <summary>The licence gate's verdict on one package.</summary>
public sealed class ExtensionGrantState
{
    private ExtensionGrantState(bool isGranted, bool isRequired, string? reason, ExtensionGrant? grant)
    {
        IsGranted = isGranted;
        IsRequired = isRequired;
        Reason = reason;
        Grant = grant;
    }

    /// <summary>The package needs no grant.</summary>
    public static ExtensionGrantState NotRequired { get; } = new(true, false, null, null);

    public bool IsGranted { get; }

    public bool IsRequired { get; }

    /// <summary>Why a grant was refused, e.g. <c>license_required</c>, <c>expired</c>, <c>stale</c>.</summary>
    public string? Reason { get; }

    public ExtensionGrant? Grant { get; }

    public static ExtensionGrantState Granted(ExtensionGrant grant) =>
        new(true, true, null, grant ?? throw new ArgumentNullException(nameof(grant)));

    public static ExtensionGrantState Refused(string reason, ExtensionGrant? grant = null) =>
        new(false, true, reason, grant);
}
