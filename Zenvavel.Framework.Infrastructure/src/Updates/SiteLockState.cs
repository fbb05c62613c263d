using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Hosting;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Holds the last decision as one immutable Snapshot. Readers take it without locking; Refresh and
/// the first lazy read are serialized by _evaluationGate.
/// </summary>
public sealed class SiteLockState : ISiteLockState
{
    private static readonly string[] DevelopmentEntitlements = SiteLeaseEntitlements.All;
    private readonly IOptionsMonitor<UpdateOptions> _optionsMonitor;
    private readonly ISiteLeaseStore _leaseStore;
    private readonly ISiteClockGuard _clockGuard;
    private readonly IServerFingerprintProvider _fingerprintProvider;
    private readonly IUpdateTrustAnchor _trustAnchor;
    private readonly ISiteLicenseBypass _bypass;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<SiteLockState> _logger;
    private readonly Lock _evaluationGate = new();
    /// <summary>
    /// Volatile so other threads see a fully built Snapshot once Publish swaps it in. Unknown has
    /// no VerifiedAtUtc, so the first read forces an evaluation.
    /// </summary>
    private volatile Snapshot _snapshot = Snapshot.Unknown;

    /// <summary>
    /// How old a verified lease may get before the site stops trusting it.
    /// </summary>
    public static readonly TimeSpan MaxLeaseAge = TimeSpan.FromHours(24);

    /// <summary>
    /// The age cap for a development lease.
    /// </summary>
    public static readonly TimeSpan DevelopmentMaxLeaseAge = TimeSpan.FromDays(30);

    /// <summary>
    /// How far ahead of our own clock a lease may be issued before it is refused.
    /// This bounds skew in the signer's clock, which stamps IssuedAtUtc.
    /// </summary>
    private static readonly TimeSpan MaxClockSkew = TimeSpan.FromHours(6);

    /// <summary>
    /// Interval at which <see cref="SiteLockRefreshService"/> calls
    /// <see cref="Refresh"/> while the host runs.
    /// </summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(5);

    public SiteLockState(IOptionsMonitor<UpdateOptions> optionsMonitor,
                         ISiteLeaseStore leaseStore,
                         ISiteClockGuard clockGuard,
                         IServerFingerprintProvider fingerprintProvider,
                         IUpdateTrustAnchor trustAnchor,
                         ISiteLicenseBypass bypass,
                         IHostEnvironment environment,
                         ILogger<SiteLockState> logger)
    {
        _optionsMonitor = optionsMonitor;
        _leaseStore = leaseStore;
        _clockGuard = clockGuard;
        _fingerprintProvider = fingerprintProvider;
        _trustAnchor = trustAnchor;
        _bypass = bypass;
        _environment = environment;
        _logger = logger;
    }

    /// <summary>
    /// Every reason except None locks, including LeaseMissing and all mismatch reasons.
    /// </summary>
    public bool IsLocked => Current().Reason != SiteLockReason.None;
    public SiteLockReason Reason => Current().Reason;
    public long Serial => Current().Serial;
    public DateTime? LicenseExpiresAtUtc => Current().LicenseExpiresAtUtc;
    public DateTime? LastVerifiedAtUtc => Current().VerifiedAtUtc;
    public IReadOnlyList<string> Entitlements => Current().Entitlements;
    public int? LicensedSiteLimit => Current().LicensedSiteLimit;
    public string? LicensedDomain => Current().LicensedDomain;
    public IReadOnlyList<string> AdditionalLicensedDomains => Current().Hosts.Additional;
    /// <summary>
    /// Each member calls Current() on its own; values read through separate members may come from
    /// different snapshots if Refresh runs in between.
    /// </summary>
    public bool AcceptsHost(string requestHost) => Current().Hosts.Accepts(requestHost);
    public string? LicensedServerFingerprint => Current().LicensedServerFingerprint;
    public long BindingGeneration => Current().BindingGeneration;
    public bool IsDevelopmentLicense => Current().IsDevelopmentLicense;

    public void Refresh()
    {
        using (_evaluationGate.EnterScope())
        {
            // Evaluate and Publish share the gate so concurrent refreshes publish in order and
            // Publish compares against the decision it replaces.
            Publish(Evaluate());
        }
    }

    /// <summary>
    /// Lock-free reader path.
    /// <see cref="Snapshot.Evaluated"/> flips to <c>true</c> once and stays
    /// true for the rest of this instance's lifetime, so the first branch
    /// is the steady state and costs a single volatile read.
    /// <see cref="EvaluateFirst"/> is the cold-start path and takes the gate.
    /// </summary>
    private Snapshot Current()
    {
        var snapshot = _snapshot;
        return snapshot.Evaluated ? snapshot : EvaluateFirst();
    }

    /// <summary>
    /// Evaluates under the gate if <see cref="_snapshot"/> is still un-evaluated,
    /// so the lazy first read never duplicates work for concurrent threads.
    /// </summary>
    private Snapshot EvaluateFirst()
    {
        using (_evaluationGate.EnterScope())
        {
            // Checked again under the gate: another thread may have evaluated while this one
            // waited.
            if (_snapshot.Evaluated)
            {
                return _snapshot;
            }

            var evaluated = Evaluate();
            Publish(evaluated);
            return evaluated;
        }
    }

    private void Publish(Snapshot evaluated)
    {
        var previous = _snapshot;
        _snapshot = evaluated;

        // Logged only when the reason changes, so a refresh every five minutes with the same
        // outcome stays silent; serial or expiry changes alone are not logged.
        if (previous.Reason != evaluated.Reason)
        {
            _logger.LogWarning("Site availability changed: {Previous} → {Current}.",
                               previous.Reason, evaluated.Reason);

            if (evaluated.Reason == SiteLockReason.DevelopmentLicenseOutsideDevelopment)
            {
                _logger.LogError(
                    "This site holds a DEVELOPMENT licence but is running in the '{Environment}' " +
                    "environment, so it will not serve. A development licence exists to license a " +
                    "developer's own machine (localhost, a private address) and is refused anywhere " +
                    "else. Either run this host with ASPNETCORE_ENVIRONMENT=Development, or register " +
                    "it with a production licence code.",
                    _environment.EnvironmentName);
            }
        }
    }

    /// <summary>
    /// Evaluation is defensive: any state that cannot be trusted locks the site,
    /// and an unlocked result requires every check to pass and hold.
    /// </summary>
    private Snapshot Evaluate()
    {
        // Checked before the clock, registration and lease. DateTime.UtcNow gives VerifiedAtUtc a
        // value, so this snapshot counts as evaluated.
        if (_bypass.IsEnabled)
        {
            // A bypassed host runs unlocked with the full registered entitlement set.
            return new Snapshot(SiteLockReason.None,
                                0,
                                null,
                                DateTime.UtcNow,
                                entitlements: DevelopmentEntitlements);
        }

        // Used as VerifiedAtUtc in every later snapshot. The checks below run in order and the
        // first failure decides the reason.
        var trustedNow = _clockGuard.GetTrustedUtcNow();

        if (!_optionsMonitor.CurrentValue.IsRegistered || _trustAnchor.SigningPublicKeyPem is null)
        {
            return new Snapshot(SiteLockReason.Unregistered, 0, null, trustedNow);
        }

        // Without a fresh online validation the stored lease is not even read.
        if (!_leaseStore.HasFreshOnlineValidation)
        {
            return new Snapshot(SiteLockReason.LeaseMissing, 0, null, trustedNow);
        }

        var stored = _leaseStore.Read();
        // NullLicense and Missing both lock as LeaseMissing, before any binding data exists.
        if (stored.Status == SiteLeaseStatus.NullLicense)
        {
            return new Snapshot(SiteLockReason.LeaseMissing, 0, null, trustedNow);
        }
        if (stored.Status == SiteLeaseStatus.Missing || stored.Lease is null)
        {
            return new Snapshot(SiteLockReason.LeaseMissing, 0, null, trustedNow);
        }

        // Binding fields must already equal their normalized form; a value that normalizes to
        // something else is refused, not corrected. A blank AllowedIpScope counts as null and must
        // normalize to null, and the fingerprint may carry no surrounding whitespace.
        var lease = stored.Lease;

        // The binding fields must be present and already in their normalized form.
        if (lease.BindingGeneration <= 0 ||
            !SiteBinding.TryNormalizeHost(lease.LicensedDomain, out var normalizedDomain) ||
            !string.Equals(lease.LicensedDomain, normalizedDomain, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(lease.ServerFingerprint) ||
            !string.Equals(lease.ServerFingerprint, lease.ServerFingerprint.Trim(), StringComparison.Ordinal) ||
            !SiteBinding.TryNormalizeIpScope(lease.AllowedIpScope, out var normalizedIpScope) ||
            !string.Equals(string.IsNullOrWhiteSpace(lease.AllowedIpScope) ? null : lease.AllowedIpScope,
                           normalizedIpScope,
                           StringComparison.Ordinal))
        {
            return new Snapshot(SiteLockReason.BindingInvalid, lease.Serial, lease.LicenseExpiresAtUtc, trustedNow);
        }

        // Development treatment needs both the flag and a non-public domain. The age cap and
        // environment check below use lease.IsDevelopment alone.
        var developmentLease = lease.IsDevelopment && !PublicHostPolicy.IsPublic(normalizedDomain);
        // Additional domains the lease names are served beside the main domain.
        // An entry this build cannot normalize is dropped and logged.
        var hosts = LicensedHosts.From(lease, normalizedDomain, developmentLease,
            rejected => _logger.LogWarning(
                "The lease names additional domain '{Domain}' in a form this site does not accept; it is not served.",
                rejected));

        // A binding that does not match the server means the database has been copied
        // to other hardware.
        if (lease.RequireServerMatch is true && !_fingerprintProvider.Matches(lease.ServerFingerprint))
        {
            // A null or false RequireServerMatch skips the fingerprint check.
            return new Snapshot(SiteLockReason.ServerMismatch,
                                lease.Serial,
                                lease.LicenseExpiresAtUtc,
                                trustedNow,
                                licensedDomain: normalizedDomain,
                                licensedServerFingerprint: lease.ServerFingerprint,
                                bindingGeneration: lease.BindingGeneration,
                                licensedHosts: hosts);
        }

        // A backwards clock that stays backwards marks local state as untrustworthy.
        if (trustedNow < lease.IssuedAtUtc - MaxClockSkew || !_clockGuard.Observe(trustedNow))
        {
            // A lease stamped more than six hours ahead is refused: issued at 12:00, it locks
            // while trustedNow is before 06:00. Observe runs only when the skew check passes,
            // because of the short-circuit.
            return BoundSnapshot(SiteLockReason.LeaseMissing, lease, trustedNow, normalizedDomain, hosts);
        }

        // A lease that has cleared the offline ceiling cannot be trusted, however
        // valid its own terms.
        if (trustedNow - lease.IssuedAtUtc >
            (lease.IsDevelopment ? DevelopmentMaxLeaseAge : MaxLeaseAge))
        {
            // The cap is exclusive: a lease issued at 10:00 still passes at exactly 10:00 the next
            // day and locks one tick later. A development lease gets 30 days.
            return BoundSnapshot(SiteLockReason.LeaseMissing, lease, trustedNow, normalizedDomain, hosts);
        }

        // A development lease serves only inside a development environment.
        if (lease.IsDevelopment && !_environment.IsDevelopment())
        {
            // The only locked result that reports IsDevelopmentLicense; other locked snapshots
            // pass false even for a development lease.
            return BoundSnapshot(SiteLockReason.DevelopmentLicenseOutsideDevelopment,
                                 lease, trustedNow, normalizedDomain, hosts, isDevelopment: true);
        }

        if (!lease.IsActive)
        {
            // Status text decides the reason only once the lease is inactive.
            var reason = StatusReason(lease.Status);
            return BoundSnapshot(reason, lease, trustedNow, normalizedDomain, hosts);
        }

        // A licence that has simply lapsed locks the site until the next renewal.
        if (lease.LicenseExpiresAtUtc <= trustedNow)
        {
            // Expiry at exactly trustedNow already locks.
            return BoundSnapshot(SiteLockReason.LicenseExpired, lease, trustedNow, normalizedDomain, hosts);
        }

        // Only the unlocked snapshot carries entitlements and a site limit; every locked one
        // reports an empty entitlement list.
        return new Snapshot(SiteLockReason.None,
                            lease.Serial,
                            lease.LicenseExpiresAtUtc,
                            trustedNow,
                            // A development lease bound to a non-public host gets every entitlement.
                            entitlements: developmentLease
                                ? DevelopmentEntitlements
                                : lease.EffectiveEntitlements,
                            licensedDomain: normalizedDomain,
                            licensedServerFingerprint: lease.ServerFingerprint,
                            bindingGeneration: lease.BindingGeneration,
                            isDevelopmentLicense: lease.IsDevelopment,
                            licensedSiteLimit: lease.MaxSites,
                            licensedHosts: hosts);
    }

    /// <summary>
    /// Case and surrounding whitespace are ignored, and hyphen and underscore spellings are
    /// equivalent. Null or any other text maps to InvalidSignature.
    /// </summary>
    private static SiteLockReason StatusReason(string? status)
        => status?.Trim().ToLowerInvariant() switch
        {
            "domain-mismatch" or "domain_mismatch" => SiteLockReason.DomainMismatch,
            "server-mismatch" or "server_mismatch" => SiteLockReason.ServerMismatch,
            "ip-mismatch" or "ip_mismatch" => SiteLockReason.IpMismatch,
            "binding-invalid" or "binding_invalid" => SiteLockReason.BindingInvalid,
            _ => SiteLockReason.InvalidSignature
        };

    private static Snapshot BoundSnapshot(SiteLockReason reason,
                                          SiteLease lease,
                                          DateTime verifiedAtUtc,
                                          string licensedDomain,
                                          LicensedHosts hosts,
                                          bool isDevelopment = false)
        => new(reason,
               lease.Serial,
               lease.LicenseExpiresAtUtc,
               verifiedAtUtc,
               licensedDomain: licensedDomain,
               licensedServerFingerprint: lease.ServerFingerprint,
               bindingGeneration: lease.BindingGeneration,
               isDevelopmentLicense: isDevelopment,
               licensedHosts: hosts);

    private sealed class Snapshot
    {
        public Snapshot(SiteLockReason reason,
                        long serial,
                        DateTime? licenseExpiresAtUtc,
                        DateTime? verifiedAtUtc,
                        IReadOnlyList<string>? entitlements = null,
                        string? licensedDomain = null,
                        string? licensedServerFingerprint = null,
                        long bindingGeneration = 0,
                        bool isDevelopmentLicense = false,
                        int? licensedSiteLimit = null,
                        LicensedHosts? licensedHosts = null)
        {
            // An explicit host set wins; otherwise only the licensed domain, or Unbound when there
            // is none.
            Hosts = licensedHosts ?? (licensedDomain is null ? LicensedHosts.Unbound : LicensedHosts.Only(licensedDomain));
            // Evaluated follows VerifiedAtUtc: every Evaluate result has one, and only Unknown
            // lacks it.
            Evaluated = verifiedAtUtc.HasValue;
            Reason = reason;
            Serial = serial;
            LicenseExpiresAtUtc = licenseExpiresAtUtc;
            VerifiedAtUtc = verifiedAtUtc;
            Entitlements = entitlements ?? Array.Empty<string>();
            LicensedDomain = licensedDomain;
            LicensedServerFingerprint = licensedServerFingerprint;
            BindingGeneration = bindingGeneration;
            IsDevelopmentLicense = isDevelopmentLicense;
            LicensedSiteLimit = licensedSiteLimit;
        }

        /// <summary>
        /// Never returned by Current(), which evaluates whenever the held snapshot is not
        /// Evaluated.
        /// </summary>
        public static readonly Snapshot Unknown = new(SiteLockReason.Unregistered, 0, null, null);

        /// <summary>
        /// The hosts the licence names.
        /// </summary>
        public LicensedHosts Hosts { get; }

        public bool Evaluated { get; }
        public SiteLockReason Reason { get; }
        public long Serial { get; }
        public DateTime? LicenseExpiresAtUtc { get; }
        public DateTime? VerifiedAtUtc { get; }
        public IReadOnlyList<string> Entitlements { get; }
        public string? LicensedDomain { get; }
        public string? LicensedServerFingerprint { get; }
        public long BindingGeneration { get; }
        public bool IsDevelopmentLicense { get; }
        public int? LicensedSiteLimit { get; }
    }
}
