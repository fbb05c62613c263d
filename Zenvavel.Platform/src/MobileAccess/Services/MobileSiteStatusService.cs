/*
 * Builds one status snapshot of the site for the mobile client from local providers, health
 * checks, the job monitor, the host runtime and two calls to a remote update service. GetAsync
 * starts the surface, maintenance, health and both remote reads together, awaits them, then reads
 * jobs, the fingerprint and server metrics. It passes the results to the Build methods that form
 * the model. Every part that fails is turned into a fallback value plus a MobileStatusIssue in one
 * shared list, so a partial outage still returns a model. The exceptions are metadata failures and
 * request cancellation, which propagate to the caller.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Core.Surface;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Platform.Features.MobileAccess.Models;

namespace Zenvavel.Platform.Features.MobileAccess.Services;

public sealed class MobileSiteStatusService
{
    /// <summary>
    /// Budget for each remote call. Ping and latest-version run in parallel, so together they
    /// usually wait about this long at most, not twice as long.
    /// </summary>
    private static readonly TimeSpan RemoteTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Read once, when the type is first used, and shared by every instance. If the process start
    /// time cannot be read, this becomes the moment of that first use instead.
    /// </summary>
    private static readonly DateTimeOffset ProcessStartedAtUtc = ReadProcessStart();

    private readonly ISiteMetadataProvider _metadataProvider;
    private readonly ISiteSurfacePolicyProvider _surfaceProvider;
    private readonly IMaintenancePolicyProvider _maintenanceProvider;
    private readonly ISiteLockState _lockState;
    private readonly ISiteEntitlements _entitlements;
    private readonly ISiteLicenseBypass _licenseBypass;
    private readonly IServerFingerprintProvider _fingerprintProvider;
    private readonly IUpdateServiceClient _updateClient;
    private readonly ISystemVersionProvider _versionProvider;
    private readonly IOptionsMonitor<UpdateOptions> _updateOptions;
    private readonly HealthCheckService _healthChecks;
    private readonly IJobMonitor _jobMonitor;
    private readonly IPluginCatalog _plugins;
    private readonly IThemeRegistry _themes;
    private readonly Microsoft.Extensions.Hosting.IHostEnvironment _environment;
    private readonly IClock _clock;
    private readonly ILogger<MobileSiteStatusService> _logger;

    public MobileSiteStatusService(
        ISiteMetadataProvider metadataProvider,
        ISiteSurfacePolicyProvider surfaceProvider,
        IMaintenancePolicyProvider maintenanceProvider,
        ISiteLockState lockState,
        ISiteEntitlements entitlements,
        ISiteLicenseBypass licenseBypass,
        IServerFingerprintProvider fingerprintProvider,
        IUpdateServiceClient updateClient,
        ISystemVersionProvider versionProvider,
        IOptionsMonitor<UpdateOptions> updateOptions,
        HealthCheckService healthChecks,
        IJobMonitor jobMonitor,
        IPluginCatalog plugins,
        IThemeRegistry themes,
        Microsoft.Extensions.Hosting.IHostEnvironment environment,
        IClock clock,
        ILogger<MobileSiteStatusService> logger)
    {
        _metadataProvider = metadataProvider;
        _surfaceProvider = surfaceProvider;
        _maintenanceProvider = maintenanceProvider;
        _lockState = lockState;
        _entitlements = entitlements;
        _licenseBypass = licenseBypass;
        _fingerprintProvider = fingerprintProvider;
        _updateClient = updateClient;
        _versionProvider = versionProvider;
        _updateOptions = updateOptions;
        _healthChecks = healthChecks;
        _jobMonitor = jobMonitor;
        _plugins = plugins;
        _themes = themes;
        _environment = environment;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// The tasks are started before any await so they run in parallel. The issues list is shared by
    /// all of them, which is why the async readers lock it while adding.
    /// </summary>
    public async Task<MobileSiteStatusModel> GetAsync(string origin, bool isHttps, CancellationToken cancellationToken)
    {
        var issues = new List<MobileStatusIssue>();
        // Not wrapped in ReadAsync, so a metadata failure faults this task and the await below
        // throws out of GetAsync.
        var metadataTask = _metadataProvider.GetAsync(cancellationToken);
        var surfaceTask = ReadAsync("surface", "surface_status_unavailable", "سطوح فعال قابل\u200Cدسترس نیست.",
            async () => await _surfaceProvider.GetPolicyAsync(cancellationToken).ConfigureAwait(false),
            SiteSurfacePolicy.Allow, issues);
        var maintenanceTask = ReadAsync("maintenance", "maintenance_status_unavailable", "حالت دسترسی سایت در دسترس نیست.",
            async () => await _maintenanceProvider.GetPolicyAsync(cancellationToken).ConfigureAwait(false),
            MaintenancePolicy.Disabled, issues);
        var healthTask = ReadHealthAsync(issues, cancellationToken);

        // One options snapshot is used for both remote calls, the license block and the
        // control-plane block, so a reload in between cannot mix two configurations.
        var options = _updateOptions.CurrentValue;
        System.Threading.Tasks.Task<RemoteCall<UpdateServicePing>> pingTask = CallRemoteAsync(
            "ping",
            call => _updateClient.PingAsync(options, call),
            cancellationToken);
        System.Threading.Tasks.Task<RemoteCall<LatestVersionInfo>> latestTask = CallRemoteAsync(
            "latest-version",
            call => _updateClient.GetLatestAsync(options, call),
            cancellationToken);

        var metadata = await metadataTask.ConfigureAwait(false);
        var surface = await surfaceTask.ConfigureAwait(false);
        var maintenance = await maintenanceTask.ConfigureAwait(false);
        var health = await healthTask.ConfigureAwait(false);
        // Jobs and fingerprint are read synchronously while the remote calls are still in flight.
        // Their issue additions need no lock because the surface, maintenance and health readers
        // have already finished.
        var jobs = ReadJobs(issues);
        var fingerprint = ReadFingerprint(issues);
        // One instant shared by maintenance evaluation, clock skew and uptime, so these values
        // agree with each other.
        var now = _clock.UtcNow;
        var ping = await pingTask.ConfigureAwait(false);
        var latest = await latestTask.ConfigureAwait(false);

        // Both remote failures are filed under the same component. If both fail with the same
        // code, two issues with the same component and code appear, kept next to each other by the
        // final sort.
        AddRemoteIssue(issues, "control-plane", ping, "اطلاعات سرویس مرکزی در دسترس نیست.");
        AddRemoteIssue(issues, "control-plane", latest, "آخرین نسخهٔ عمومی در دسترس نیست.");

        return new MobileSiteStatusModel(
            DateTimeOffset.UtcNow,
            new MobileSiteIdentityStatus(metadata.Name, metadata.Tagline ?? string.Empty, metadata.LogoUrl ?? string.Empty,
                metadata.DefaultCulture, origin, isHttps, _versionProvider.CurrentVersion,
                surface.Mode.ToString().ToLowerInvariant(), surface.IsPublicSiteEnabled, surface.ArePanelsEnabled,
                new MobileMaintenanceStatus(maintenance.Mode.ToString().ToLowerInvariant(),
                    maintenance.EffectiveModeAt(now.UtcDateTime).ToString().ToLowerInvariant(),
                    maintenance.IsHoldingAt(now.UtcDateTime), maintenance.StartsAtUtc, maintenance.EndsAtUtc)),
            BuildLicense(options, fingerprint),
            BuildControlPlane(ping, latest, options, now),
            BuildServer(now, issues),
            new MobileHealthStatus(health.State, health.Checks, jobs),
            BuildModules(),
            [.. issues.OrderBy(issue => issue.Component, StringComparer.OrdinalIgnoreCase).ThenBy(issue => issue.Code, StringComparer.OrdinalIgnoreCase)]);
    }

    /// <summary>
    /// Adds nothing for a successful call. For a failure, a missing code becomes
    /// "service_unavailable" and a missing message becomes the caller's fallback text.
    /// </summary>
    private static void AddRemoteIssue<T>(ICollection<MobileStatusIssue> issues,
        string component,
        RemoteCall<T> call,
        string fallbackMessage)
    {
        if (call.IsSuccess)
            return;

        issues.Add(new MobileStatusIssue(component, call.ErrorCode ?? "service_unavailable", call.ErrorMessage ?? fallbackMessage));
    }

    /// <summary>
    /// Sets ServerIdentityMatches to null when no fingerprint has been stored. Otherwise it holds
    /// the provider's comparison against the current server. InstallationId is the configured
    /// SiteId in hyphenated 36-character form, or null when SiteId does not parse as a GUID.
    /// Capabilities has one entry for each entitlement in SiteLeaseEntitlements.All, each with its
    /// label and whether it is currently granted.
    /// </summary>
    private MobileLicenseStatus BuildLicense(UpdateOptions options, string? currentFingerprint)
    {
        var reason = _lockState.Reason;
        var storedFingerprint = _lockState.LicensedServerFingerprint;
        bool? storedMatches = string.IsNullOrWhiteSpace(storedFingerprint) ? null : _fingerprintProvider.Matches(storedFingerprint);
        var state = LicenseState(reason);
        var label = LicenseLabel(reason);

        return new MobileLicenseStatus(
            State: state,
            Label: label,
            IsLocked: _lockState.IsLocked,
            IsDevelopment: _lockState.IsDevelopmentLicense,
            IsDevelopmentBypass: _licenseBypass.IsEnabled,
            InstallationId: Guid.TryParse(options.SiteId, out var siteId) ? siteId.ToString("D") : null,
            LicensedDomain: _lockState.LicensedDomain,
            ExpiresAtUtc: _lockState.LicenseExpiresAtUtc,
            LastVerifiedAtUtc: _lockState.LastVerifiedAtUtc,
            Serial: _lockState.Serial,
            BindingGeneration: _lockState.BindingGeneration,
            ServerFingerprint: MaskFingerprint(currentFingerprint),
            ServerIdentityMatches: storedMatches,
            Capabilities: [.. SiteLeaseEntitlements.All.Select(capability => new MobileLicenseCapability(
                capability,
                SiteEntitlementKeys.Label(capability),
                _entitlements.Has(capability)))]);
    }

    /// <summary>
    /// State takes the first case that applies. It is "unregistered" whenever the client is not
    /// registered, whatever the calls returned. Otherwise it is "online" when both calls succeeded,
    /// "degraded" when one did (for example ping ok, latest failed), and "offline" when neither
    /// did.
    /// </summary>
    private MobileControlPlaneStatus BuildControlPlane(
        RemoteCall<UpdateServicePing> ping,
        RemoteCall<LatestVersionInfo> latest,
        UpdateOptions options,
        DateTimeOffset now)
    {
        bool anySuccess = ping.IsSuccess || latest.IsSuccess;
        bool allSuccess = ping.IsSuccess && latest.IsSuccess;
        var state = !_updateClient.IsRegistered ? "unregistered"
            : allSuccess ? "online"
            : anySuccess ? "degraded"
            : "offline";

        var serverTime = ping.Value;
        var release = latest.Value;
        // The update counts as newer only if the service flags it available and
        // SystemVersionNumber.IsNewer agrees. The service's own IsNewer flag is also passed to
        // that check.
        bool available = release?.Available == true
            && SystemVersionNumber.IsNewer(release.Version, _versionProvider.CurrentVersion, release.IsNewer);

        return new MobileControlPlaneStatus(
            IsConfigured: options.IsConfigured,
            IsRegistered: _updateClient.IsRegistered,
            IsReachable: anySuccess,
            State: state,
            LatencyMilliseconds: ping.IsSuccess ? ping.ElapsedMilliseconds : latest.IsSuccess ? latest.ElapsedMilliseconds : null,
            ServerTimeUtc: serverTime?.ServerTimeUtc,
            ClockSkewSeconds: serverTime is null ? null : (long)Math.Round((serverTime.ServerTimeUtc - now.UtcDateTime).TotalSeconds),
            RegisteredDomain: serverTime?.Domain,
            ErrorCode: ping.IsSuccess ? null : ping.ErrorCode,
            ErrorMessage: ping.IsSuccess ? null : ping.ErrorMessage,
            Update: new MobileUpdateStatus(
                WasChecked: latest.Completed,
                IsAvailable: release?.Available == true,
                IsNewer: available,
                CurrentVersion: _versionProvider.CurrentVersion,
                LatestVersion: release?.Version,
                Channel: release?.Channel ?? options.Channel,
                PublishedAtUtc: release?.PublishedAtUtc,
                FileSizeBytes: release?.FileSizeBytes,
                PackageUnavailable: release?.PackageUnavailable == true,
                ErrorCode: latest.IsSuccess ? null : latest.ErrorCode,
                ErrorMessage: latest.IsSuccess ? null : latest.ErrorMessage));
    }

    /// <summary>
    /// If the working set cannot be read, it is reported as 0 along with a "server" issue. A
    /// non-positive GC memory total is reported as null rather than 0.
    /// </summary>
    private MobileServerStatus BuildServer(DateTimeOffset now, ICollection<MobileStatusIssue> issues)
    {
        var memory = GC.GetGCMemoryInfo();
        var systemMemory = memory.TotalAvailableMemoryBytes > 0 ? memory.TotalAvailableMemoryBytes : (long?)null;
        long workingSet;
        try
        {
            using var process = Process.GetCurrentProcess();
            workingSet = process.WorkingSet64;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Reading the process working set for mobile status failed.");
            workingSet = 0;
            issues.Add(new MobileStatusIssue("server", "process_metrics_unavailable", "بخشی از اطلاعات مصرف حافظهٔ فرایند در دسترس نیست."));
        }

        return new MobileServerStatus(
            Description: _fingerprintProvider.ServerInfo,
            OperatingSystem: RuntimeInformation.OSDescription,
            OsArchitecture: RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture: RuntimeInformation.ProcessArchitecture.ToString(),
            Framework: RuntimeInformation.FrameworkDescription,
            Environment: _environment.EnvironmentName,
            TimeZone: TimeZoneInfo.Local.Id,
            ProcessorCount: Environment.ProcessorCount,
            StartedAtUtc: ProcessStartedAtUtc,
            UptimeSeconds: Math.Max(0, (long)(now - ProcessStartedAtUtc).TotalSeconds),
            WorkingSetBytes: workingSet,
            ManagedHeapBytes: GC.GetTotalMemory(forceFullCollection: false),
            AvailableMemoryBytes: systemMemory,
            Storage: ReadStorage(issues));
    }

    /// <summary>
    /// Measures the volume holding the content root. The root of the full path is used, for example
    /// "/" for "/srv/app" or "C:\" for "C:\app". Returns null without an issue when no root can be
    /// found. Only IO, access and argument errors are turned into an issue; any other exception
    /// propagates.
    /// </summary>
    private MobileStorageStatus? ReadStorage(ICollection<MobileStatusIssue> issues)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(_environment.ContentRootPath));
            if (string.IsNullOrWhiteSpace(root))
                return null;

            var drive = new DriveInfo(root);
            var total = drive.TotalSize;
            var available = drive.AvailableFreeSpace;
            // Used space is total minus free, floored at 0.
            return new MobileStorageStatus(total, Math.Max(0, total - available), available);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning(exception, "Reading the application volume for mobile status failed.");
            issues.Add(new MobileStatusIssue("server", "storage_unavailable", "اطلاعات فضای ذخیره\u200Cسازی سرور در دسترس نیست."));
            return null;
        }
    }

    /// <summary>
    /// Runs only the registrations tagged "ready". Each entry keeps its status and its duration
    /// rounded to whole milliseconds and floored at 0, and entries are sorted by name
    /// case-insensitively. On a non-cancellation failure the state is "unknown" with no entries.
    /// </summary>
    private async Task<HealthSnapshot> ReadHealthAsync(ICollection<MobileStatusIssue> issues, CancellationToken cancellationToken)
    {
        try
        {
            var report = await _healthChecks.CheckHealthAsync(
                    registration => registration.Tags.Contains("ready"),
                    cancellationToken)
                .ConfigureAwait(false);

            var state = report.Status.ToString().ToLowerInvariant();
            var checks = report.Entries
                .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
                .Select(entry => new MobileHealthCheckStatus(
                    entry.Key,
                    entry.Value.Status.ToString().ToLowerInvariant(),
                    Math.Max(0, (long)Math.Round(entry.Value.Duration.TotalMilliseconds))))
                .ToArray();
            return new HealthSnapshot(state, checks);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Running readiness checks for mobile status failed.");
            // Locked because this runs in parallel with the surface and maintenance readers, which
            // add to the same list.
            lock (issues)
                issues.Add(new MobileStatusIssue("health", "health_checks_unavailable", "اجرای بررسی\u200Cهای سلامت کامل نشد."));
            return new HealthSnapshot("unknown", []);
        }
    }

    /// <summary>
    /// Any failure yields an unavailable status with every counter at 0.
    /// </summary>
    private MobileJobStatus ReadJobs(ICollection<MobileStatusIssue> issues)
    {
        try
        {
            var statistics = _jobMonitor.GetStatistics();
            return new MobileJobStatus(
                IsAvailable: _jobMonitor.IsAvailable,
                Enqueued: statistics.Enqueued,
                Scheduled: statistics.Scheduled,
                Processing: statistics.Processing,
                Succeeded: statistics.Succeeded,
                Failed: statistics.Failed,
                Recurring: statistics.Recurring,
                Servers: statistics.Servers);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Reading job statistics for mobile status failed.");
            issues.Add(new MobileStatusIssue("jobs", "job_statistics_unavailable", "آمار پردازش\u200Cهای پس\u200Cزمینه در دسترس نیست."));
            return new MobileJobStatus(false, 0, 0, 0, 0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Plugins and themes are each sorted case-insensitively by id. The active theme id is the
    /// first entry of the active chain, or null when the chain is empty.
    /// </summary>
    private MobileModuleStatus BuildModules()
    {
        var plugins = _plugins.Plugins
            .OrderBy(plugin => plugin.Id, StringComparer.OrdinalIgnoreCase)
            .Select(plugin => new MobileModuleItem(
                Kind: "plugin",
                Id: plugin.Id,
                Name: plugin.DisplayName,
                Version: plugin.Version,
                State: plugin.State.ToString().ToLowerInvariant(),
                LicenseTier: plugin.LicenseTier.ToString().ToLowerInvariant(),
                Distribution: plugin.Distribution.Format(),
                HasError: plugin.Error is not null))
            .ToArray();
        var themes = _themes.All
            .OrderBy(theme => theme.Id, StringComparer.OrdinalIgnoreCase)
            .Select(theme => new MobileModuleItem(
                Kind: "theme",
                Id: theme.Id,
                Name: theme.DisplayName,
                Version: theme.Version,
                State: theme.State.ToString().ToLowerInvariant(),
                LicenseTier: theme.LicenseTier.ToString().ToLowerInvariant(),
                Distribution: theme.Distribution.Format(),
                HasError: theme.Error is not null))
            .ToArray();

        return new MobileModuleStatus(_themes.ActiveChain.FirstOrDefault()?.Id, plugins, themes);
    }

    /// <summary>
    /// A failure here sets the fingerprint to null. BuildLicense then reports the masked
    /// fingerprint as null.
    /// </summary>
    private string? ReadFingerprint(ICollection<MobileStatusIssue> issues)
    {
        try
        {
            return _fingerprintProvider.Fingerprint;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Reading the server fingerprint for mobile status failed.");
            issues.Add(new MobileStatusIssue("license", "server_identity_unavailable", "شناسهٔ ماسک\u200Cشدهٔ سرور در دسترس نیست."));
            return null;
        }
    }

    /// <summary>
    /// Wraps a remote call so it never throws except on request cancellation. A result from the
    /// service, success or error, gives Completed true. A timeout gives "service_timeout" and any
    /// other exception gives "service_unavailable", both with Completed false. Elapsed milliseconds
    /// are recorded in every returned case.
    /// </summary>
    private async Task<RemoteCall<T>> CallRemoteAsync<T>(
        string operation,
        Func<CancellationToken, Task<Result<T>>> call,
        CancellationToken requestCancellation)
    {
        // The linked token cancels when the request is cancelled or after RemoteTimeout, whichever
        // comes first. Disposing the source at the end of the method stops the timer.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(requestCancellation);
        timeoutSource.CancelAfter(RemoteTimeout);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var result = await call(timeoutSource.Token).ConfigureAwait(false);
            stopwatch.Stop();
            return result.IsSuccess
                ? RemoteCall<T>.Success(result.Value!, stopwatch.ElapsedMilliseconds)
                : RemoteCall<T>.Failure(true, result.Error.Code, result.Error.Message, stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!requestCancellation.IsCancellationRequested)
        {
            stopwatch.Stop();
            return RemoteCall<T>.Failure(false, "service_timeout", "پاسخ سرویس مرکزی در زمان مقرر دریافت نشد.", stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            _logger.LogWarning(exception, "Mobile status remote operation {Operation} failed.", operation);
            return RemoteCall<T>.Failure(false, "service_unavailable", "ارتباط با سرویس مرکزی برقرار نشد.", stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Returns the fallback and records an issue under the given component and code when the read
    /// fails. Cancellation is not caught and propagates. GetAsync passes Allow for the surface and
    /// Disabled for maintenance as fallbacks.
    /// </summary>
    private async Task<T> ReadAsync<T>(string component,
        string code,
        string message,
        Func<Task<T>> read,
        T fallback,
        ICollection<MobileStatusIssue> issues)
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Reading mobile status component {Component} failed.", component);
            // Locked because the surface, maintenance and health readers may add to the shared
            // list at the same time.
            lock (issues)
                issues.Add(new MobileStatusIssue(component, code, message));
            return fallback;
        }
    }

    /// <summary>
    /// Maps the lock reason to a stable machine string. Any reason not listed becomes "invalid".
    /// LicenseLabel must list the same cases so each state keeps a matching label.
    /// </summary>
    private static string LicenseState(SiteLockReason reason) => reason switch
    {
        SiteLockReason.None => "active",
        SiteLockReason.Pending => "activating",
        SiteLockReason.Revoked => "blocked",
        SiteLockReason.Expired => "expired",
        SiteLockReason.Unregistered => "unregistered",
        SiteLockReason.DomainMismatch => "domain-mismatch",
        SiteLockReason.ServerMismatch => "server-mismatch",
        SiteLockReason.ServerIpMismatch => "ip-mismatch",
        SiteLockReason.SignatureInvalid => "binding-invalid",
        SiteLockReason.DevelopmentLicenseInProduction => "development-license",
        _ => "invalid"
    };

    /// <summary>
    /// The user-facing counterpart of LicenseState, case for case. Its default label pairs with
    /// "invalid".
    /// </summary>
    private static string LicenseLabel(SiteLockReason reason) => reason switch
    {
        SiteLockReason.None => "فعال",
        SiteLockReason.Pending => "در حال فعال\u200Cسازی",
        SiteLockReason.Revoked => "مسدود",
        SiteLockReason.Expired => "منقضی\u200Cشده",
        SiteLockReason.Unregistered => "ثبت\u200Cنشده",
        SiteLockReason.DomainMismatch => "عدم تطابق دامنه",
        SiteLockReason.ServerMismatch => "عدم تطابق سرور",
        SiteLockReason.ServerIpMismatch => "عدم تطابق آی\u200Cپی",
        SiteLockReason.SignatureInvalid => "اتصال لایسنس نامعتبر",
        SiteLockReason.DevelopmentLicenseInProduction => "لایسنس توسعه روی محیط عملیاتی",
        _ => "نامعتبر"
    };

    /// <summary>
    /// Shows trimmed values of up to 20 characters in full. Longer ones keep the first 12 and last
    /// 8 around an ellipsis, so a 64-character fingerprint becomes 21 characters.
    /// </summary>
    private static string? MaskFingerprint(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = value.Trim();
        return normalized.Length <= 20 ? normalized : normalized[..12] + "…" + normalized[^8..];
    }

    /// <summary>
    /// Converts the local start time to UTC. Any failure falls back to the current time.
    /// </summary>
    private static DateTimeOffset ReadProcessStart()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return (DateTimeOffset)process.StartTime.ToUniversalTime();
        }
        catch
        {
            return DateTimeOffset.UtcNow;
        }
    }

    private sealed record HealthSnapshot(string State, IReadOnlyList<MobileHealthCheckStatus> Checks);

    /// <summary>
    /// Completed means the service answered, and IsSuccess means it answered with a value, so
    /// IsSuccess implies Completed. Value is left at its default on failure, so callers check
    /// IsSuccess or null before using it.
    /// </summary>
    private sealed record RemoteCall<T>(
        bool Completed,
        bool IsSuccess,
        T? Value,
        string? ErrorCode,
        string? ErrorMessage,
        long ElapsedMilliseconds)
    {
        public static RemoteCall<T> Success(T value, long elapsedMilliseconds)
            => new(true, true, value, null, null, elapsedMilliseconds);

        public static RemoteCall<T> Failure(bool completed, string code, string message, long elapsedMilliseconds)
            => new(completed, false, default, code, message, elapsedMilliseconds);
    }

}
