namespace Zenvavel.Framework.Core.Updates;

/// <summary>The licence terms in a verified lease document, as the update service signed them.</summary>
public sealed class SiteLease
{
    public Guid SiteId { get; init; }

    public long Serial { get; init; }

    public long BindingGeneration { get; init; }

    public string? LicensedDomain { get; init; }

    /// <summary>The domain this lease's binding replaces, set by the service when the binding moves.</summary>
    public string? PreviousLicensedDomain { get; init; }

    public IReadOnlyList<string>? AdditionalDomains { get; init; }

    public string? AllowedIpScope { get; init; }

    public string? ServerFingerprint { get; init; }

    public bool? RequireServerMatch { get; init; }

    public DateTime IssuedAtUtc { get; init; }

    public DateTime LicenseExpiresAtUtc { get; init; }

    public bool IsDevelopment { get; init; }

    /// <summary>The service's verdict for this site, e.g. <c>active</c> or <c>domain-mismatch</c>.</summary>
    public string? Status { get; init; }

    /// <summary>Comma-separated entitlement keys.</summary>
    public string? Entitlements { get; init; }

    public int? MaxSites { get; init; }

    public string ValidationNonce { get; init; } = string.Empty;

    /// <summary>Only an <c>active</c> status serves.</summary>
    public bool IsActive => string.Equals(Status?.Trim(), "active", StringComparison.OrdinalIgnoreCase);

    /// <summary>The granted keys this build knows, in <see cref="SiteLeaseEntitlements.All"/> order.</summary>
    public IReadOnlyList<string> EffectiveEntitlements
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Entitlements))
            {
                return [];
            }
            var granted = Entitlements
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet(StringComparer.Ordinal);
            return SiteLeaseEntitlements.All.Where(granted.Contains).ToArray();
        }
    }

    /// <summary>True when this lease moves the binding off another domain.</summary>
    public bool IsBindingTransition =>
        !string.IsNullOrWhiteSpace(PreviousLicensedDomain)
        && !string.Equals(PreviousLicensedDomain, LicensedDomain, StringComparison.OrdinalIgnoreCase);
}
