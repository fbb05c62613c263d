/*
 * Manages plugin and theme packages: it browses and plans against a remote repository, and
 * installs either a repository release or an uploaded ZIP. Browse, detail, plan and start calls
 * first check a locally granted capability. Start calls then validate prerequisites, take the
 * coordinator lock under an "extension:" owner key, open a journal entry and queue a background
 * job. The job downloads and verifies a release, or uses the staged upload, and hands it to
 * InspectAndLaunchAsync. That method extracts and checks the package, then launches the updater
 * with a replace-directory request before stopping the application. Progress and errors reach
 * callers only through the journal, which GetOperation reads back.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Options;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Web.Modules;
using Zenvavel.Framework.Web.Plugins;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Framework.Web.Theming;

namespace Zenvavel.Framework.Web.Extensions;

/// <summary>
/// Stages a plugin/theme package outside the repository-file-locked application directory,
/// then hands activation to the offline updater. No assembly from a downloaded package is loaded.
/// </summary>
public sealed class ExtensionManager(
    IExtensionRepositoryClient repository,
    IUpdatePackageVerifier packageVerifier,
    IOptionsMonitor<UpdateOptions> updateOptions,
    IOptions<ZenvavelOptions> zenvavelOptions,
    ISystemVersionProvider systemVersion,
    IPluginCatalog pluginCatalog,
    IThemeRegistry themeRegistry,
    IBackgroundJobScheduler jobs,
    IConfiguration configuration,
    IHostEnvironment environment,
    OfflineOperationCoordinator coordinator,
    ExtensionOperationJournal journal,
    UpdaterLauncher updater,
    ISiteEntitlements entitlements,
    IExtensionLicenseClient licenseClient,
    IExtensionLicenseGate licenseGate,
    IExtensionRegistryVerifier registry,
    ILogger<ExtensionManager> logger) : IExtensionManager
{
    /// <summary>
    /// Shared serializer options for dependency JSON. The web defaults plus case-insensitive
    /// matching let a release's dependency list bind to ExtensionDependency whatever the property
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, PropertyNameCaseInsensitive = true };

    // Every entry point below checks the locally granted licence here, before any network I/O.
    private Error? RequireEntitlement(string capability)
    {
        // Returns null to mean allowed, so callers write `is { } denial` and continue only when
        // nothing came back.
        if (entitlements.Has(capability))
        {
            return null;
        }

        logger.LogInformation("Extension operation refused locally: licence does not grant {Capability}.", capability);
        // IsKnown separates two cases. A licence that was read but lacks the capability gives
        // not_entitled, naming the capability's label. A licence whose state is not yet available
        // gives license_unknown, which asks the user to retry shortly.
        return entitlements.IsKnown
            ? new Error("extension.not_entitled", "لایسنس این سایت شامل «" + SiteEntitlementKeys.Label(capability) + "» نیست. برای فعال‌سازی، لایسنس خود را ارتقا دهید.")
            : new Error("extension.license_unknown", "وضعیت لایسنس این سایت هنوز مشخص نیست. چند لحظه دیگر دوباره تلاش کنید.");
    }

    /// <summary>
    /// Produces the archive's SHA-256 as 64 lowercase hex characters, or null when the file can't
    /// be opened or read. Exception types other than I/O and access errors still propagate.
    /// </summary>
    private static string? TryHashArchive(string archivePath)
    {
        try
        {
            using var input = File.OpenRead(archivePath);
            // Convert.ToHexString emits uppercase digits, so the result is lowered before it is
            // compared by the registry check.
            return Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Failing to fingerprint the archive must not strand the install; the registry check then receives no hash.
            return null;
        }
    }

    /// <summary>
    /// Mirrors repository.IsRegistered. ValidateStartPrerequisites checks the same flag before a
    /// repository install may start.
    /// </summary>
    public bool IsRepositoryAvailable => repository.IsRegistered;

    /// <summary>
    /// Maps a kind to its capability key. Theme gives "themes.browse", and any other kind falls
    /// back to the plugin key.
    /// </summary>
    private static string BrowseCapability(ExtensionKind kind) =>
        kind == ExtensionKind.Theme ? "themes.browse" : "plugins.browse";

    private static string InstallCapability(ExtensionKind kind) =>
        kind == ExtensionKind.Theme ? "themes.install" : "plugins.install";

    /// <summary>
    /// Builds the caller's view of what the licence allows for a kind. Browse and install follow
    /// the kind, sideloading is one capability shared by both kinds, and IsKnown tells "not
    /// granted" apart from "not yet known". Unlike RequireEntitlement, nothing is logged or refused
    /// here.
    /// </summary>
    public ExtensionAccess GetAccess(ExtensionKind kind) => new(
        kind,
        entitlements.Has(BrowseCapability(kind)),
        entitlements.Has(InstallCapability(kind)),
        entitlements.Has("extensions.sideload"),
        entitlements.IsKnown);

    /// <summary>
    /// Fetches one marketplace page on the configured update channel, then enriches each item with
    /// local install state. A repository failure passes through with its error unchanged. Page
    /// metadata and categories are copied as received.
    /// </summary>
    public async Task<Result<ExtensionMarketplacePage>> BrowseAsync(ExtensionKind kind, ExtensionBrowseQuery? query, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        if (RequireEntitlement(BrowseCapability(kind)) is { } denial)
        {
            return Result.Failure<ExtensionMarketplacePage>(denial);
        }

        // A null query becomes one with all four filters null. updateOptions is an options
        // monitor, so CurrentValue is read on each call rather than captured once.
        var result = await repository.BrowseAsync(kind, query ?? new ExtensionBrowseQuery(null, null, null, null), updateOptions.CurrentValue.Channel, page, pageSize, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            return Result.Failure<ExtensionMarketplacePage>(result.Error);
        }

        // Enrich looks up the local catalog for every package, so the items are materialised once
        // here rather than re-enriched each time the list is enumerated.
        var items = result.Value.Items.Select(package => Enrich(kind, package)).ToList();
        return Result.Success(new ExtensionMarketplacePage(result.Value.Page, result.Value.PageSize, result.Value.TotalCount, result.Value.TotalPages, items, result.Value.Categories));
    }

    public async Task<Result<ExtensionPackageDetail>> GetDetailAsync(ExtensionKind kind, string packageId, CancellationToken cancellationToken = default)
    {
        // The package id is validated before the entitlement check. A malformed id is therefore
        // reported as an identity error even for a site without browse rights, and neither check
        // touches the repository.
        if (!ExtensionIdentity.IsCanonicalId(packageId))
        {
            return Result.Failure<ExtensionPackageDetail>(new Error("extension.identity", "شناسهٔ بسته معتبر نیست."));
        }

        if (RequireEntitlement(BrowseCapability(kind)) is { } denial)
        {
            return Result.Failure<ExtensionPackageDetail>(denial);
        }

        return await repository.GetDetailAsync(kind, packageId, updateOptions.CurrentValue.Channel, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Combines a repository package with local state. The installed value is the local version or
    /// null. Newer is true only when something is installed, the package has a latest release, and
    /// IsNewer ranks that release above the installed version. For example, installed "1.0.0" with
    /// no LatestRelease gives installed true and newer false.
    /// </summary>
    private ExtensionMarketplaceItem Enrich(ExtensionKind kind, ExtensionPackageInfo package)
    {
        var installed = InstalledVersion(kind, package.PackageId);
        var managed = IsRuntimeManaged(kind, package.PackageId);
        var newer = installed is not null && package.LatestRelease is not null && IsNewer(package.LatestRelease.Version, installed);
        return new ExtensionMarketplaceItem(package, installed, installed is not null, newer, managed);
    }

    /// <summary>Lists the installed plugins and themes with their versions.</summary>
    public IReadOnlyList<InstalledExtensionReport> GetInstalledInventory()
    {
        // Plugins are listed before themes, each tagged with the lowercase kind strings used
        // elsewhere in this class.
        var inventory = new List<InstalledExtensionReport>();
        foreach (var plugin in pluginCatalog.Plugins) inventory.Add(new InstalledExtensionReport("plugin", plugin.Id, plugin.Version));
        foreach (var theme in themeRegistry.All) inventory.Add(new InstalledExtensionReport("theme", theme.Id, theme.Version));
        return inventory;
    }

    public async Task<Result<ExtensionInstallPlan>> PlanAsync(ExtensionKind kind, string packageId, string targetVersion, CancellationToken cancellationToken = default)
    {
        // A read-only preview. It runs the same resolution as a repository install, including the
        // entitlement check and the repository lookup, but it queues nothing and takes no lock.
        var resolved = await ResolveAsync(kind, packageId, targetVersion, cancellationToken).ConfigureAwait(false);
        return resolved.IsSuccess ? Result.Success(resolved.Value.Plan) : Result.Failure<ExtensionInstallPlan>(resolved.Error);
    }

    private async Task<Result<ResolvedRelease>> ResolveAsync(ExtensionKind kind, string packageId, string targetVersion, CancellationToken cancellationToken)
    {
        // Resolution follows a fixed order. Input syntax is checked first, then entitlement, then
        // the repository lookup, then the stale-version check. Dependency parsing and planning
        // come last.
        if (!ExtensionIdentity.IsCanonicalId(packageId) || !ExtensionIdentity.TryParseVersion(targetVersion, out _))
        {
            return Result.Failure<ResolvedRelease>(new Error("extension.identity", "شناسه یا نسخهٔ بسته معتبر نیست."));
        }

        if (RequireEntitlement(InstallCapability(kind)) is { } denial)
        {
            return Result.Failure<ResolvedRelease>(denial);
        }

        var package = await repository.GetAsync(kind, packageId, updateOptions.CurrentValue.Channel, cancellationToken).ConfigureAwait(false);
        if (package.IsFailure) return Result.Failure<ResolvedRelease>(package.Error);
        // IsInstallable comes from the repository's answer for this site. When it is false, the
        // access reason is turned into a message under the not_licensed code.
        if (!package.Value.IsInstallable) return Result.Failure<ResolvedRelease>(new Error("extension.not_licensed", ExtensionAccessReasons.Describe(package.Value.AccessReason)));
        var release = package.Value.LatestRelease;
        // The requested version must equal the repository's latest release exactly, by ordinal
        // comparison. If the list showed "1.2.0" and the repository now offers "1.2.1", the call
        // fails with release_changed instead of installing a version the user never saw.
        if (release is null || !release.Version.Equals(targetVersion, StringComparison.Ordinal))
        {
            return Result.Failure<ResolvedRelease>(new Error("extension.release_changed", "نسخهٔ مخزن تغییر کرده است؛ فهرست را دوباره بارگذاری کنید."));
        }

        // The release's dependencies arrive as JSON text. A parse or validation failure aborts
        // resolution before any plan is built.
        var dependencies = ParseDependencies(release.DependenciesJson);
        if (dependencies.IsFailure) return Result.Failure<ResolvedRelease>(dependencies.Error);
        var plan = BuildPlan(kind, packageId, package.Value.DisplayName, release.Version, release.PlatformVersionRange, dependencies.Value);
        // A blocked plan still counts as a success here. Callers decide what to do from
        // CanProceed.
        return plan.IsSuccess ? Result.Success(new ResolvedRelease(package.Value, release, plan.Value)) : Result.Failure<ResolvedRelease>(plan.Error);
    }

    public async Task<Result<Guid>> StartRepositoryOperationAsync(ExtensionKind kind, string packageId, string targetVersion, CancellationToken cancellationToken = default)
    {
        // Returns the operation id at once; the actual work runs later in a background job. Local
        // checks (entitlement, registration, updater presence) run before the repository is
        // contacted. The licence is settled before the coordinator lock is taken, so a refused
        // licence never holds the lock.
        if (RequireEntitlement(InstallCapability(kind)) is { } denial)
        {
            return Result.Failure<Guid>(denial);
        }

        var prerequisite = ValidateStartPrerequisites(requireRepository: true);
        if (prerequisite.IsFailure) return Result.Failure<Guid>(prerequisite.Error);
        var resolved = await ResolveAsync(kind, packageId, targetVersion, cancellationToken).ConfigureAwait(false);
        if (resolved.IsFailure) return Result.Failure<Guid>(resolved.Error);
        (var package, var release, var plan) = resolved.Value;
        if (!plan.CanProceed) return Result.Failure<Guid>(new Error("extension.plan_blocked", plan.Summary));
        // A release without a download URL, hash or signature can't be downloaded and verified. It
        // is treated like a changed release, and the user is asked to retry.
        if (string.IsNullOrWhiteSpace(release.DownloadUrl) || string.IsNullOrWhiteSpace(release.Sha256) || string.IsNullOrWhiteSpace(release.Signature))
        {
            return Result.Failure<Guid>(new Error("extension.release_changed", "نسخهٔ مخزن تغییر کرده است؛ دوباره تلاش کنید."));
        }
        var entitlement = await EnsureLicensedAsync(kind, package, cancellationToken).ConfigureAwait(false);
        if (entitlement.IsFailure) return Result.Failure<Guid>(entitlement.Error);

        // Guid.CreateVersion7 gives a time-ordered id. The same id keys the journal entry, the
        // operation folder and the lock owner.
        var operationId = Guid.CreateVersion7();
        var owner = Owner(operationId);
        // If the coordinator is already held, the caller gets the busy error and the journal is
        // left untouched.
        if (!coordinator.TryAcquire(owner)) return Result.Failure<Guid>(BusyError());
        try
        {
            // The journal entry is created before queuing, so GetOperation can find it as soon as
            // the id is handed back.
            journal.Start(new ExtensionOperationSnapshot(operationId, kind, packageId, targetVersion, ExtensionOperationStage.Queued, 0, "عملیات در صف آماده‌سازی قرار گرفت…", null, false, DateTime.UtcNow));
            // The job lambda captures the already resolved package and release, so the job does
            // not query the repository again. The job runs under its own token; the request token
            // only covers queuing.
            await jobs.EnqueueAsync((_, jobToken) => RunRepositoryAsync(operationId, package, release, jobToken), cancellationToken).ConfigureAwait(false);
            return Result.Success(operationId);
        }
        catch (Exception exception)
        {
            // No job exists to release the lock later, so a queuing failure releases it here.
            coordinator.Release(owner);
            logger.LogError(exception, "Could not queue repository operation {OperationId}.", operationId);
            return Result.Failure<Guid>(new Error("extension.queue", "قرار دادن عملیات در صف ناموفق بود."));
        }
    }

    public async Task<Result<Guid>> StartUploadOperationAsync(ExtensionKind kind, Stream package, string fileName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        // The file name only has to end in ".zip", in any case. The content itself is examined
        // later, when the archive is extracted and its manifest read.
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return Result.Failure<Guid>(new Error("extension.upload", "فقط فایل ZIP مجاز است."));
        }

        // Sideloading is one capability for both kinds. The repository registration is not
        // required, but the updater must still be present.
        if (RequireEntitlement("extensions.sideload") is { } denial)
        {
            return Result.Failure<Guid>(denial);
        }

        var prerequisite = ValidateStartPrerequisites(requireRepository: false);
        if (prerequisite.IsFailure) return Result.Failure<Guid>(prerequisite.Error);
        var operationId = Guid.CreateVersion7();
        var owner = Owner(operationId);
        // The lock is taken before anything is written, so only the lock's owner creates the
        // operation folder.
        if (!coordinator.TryAcquire(owner)) return Result.Failure<Guid>(BusyError());
        var root = OperationRoot(operationId);
        var archivePath = Path.Combine(root, "package.zip");
        try
        {
            Directory.CreateDirectory(root);
            journal.Start(new ExtensionOperationSnapshot(operationId, kind, null, null, ExtensionOperationStage.Queued, 0, "فایل دریافت شد و در صف بازرسی قرار گرفت…", null, false, DateTime.UtcNow));
            // The cap is 100 × 1024 × 1024 = 104,857,600 bytes. The upload is copied to
            // package.zip in the operation root, so the job reads a local file rather than the
            // request stream.
            var bounded = await CopyBoundedAsync(package, archivePath, 100L * 1024 * 1024, cancellationToken).ConfigureAwait(false);
            if (bounded.IsFailure)
            {
                // Fail alone is used here because the lock is released on the next line. The
                // partial file is then removed.
                Fail(operationId, bounded.Error.Message);
                coordinator.Release(owner);
                TryDelete(archivePath);
                return Result.Failure<Guid>(bounded.Error);
            }

            // The job receives only the kind and the archive path. Package id and version stay
            // unknown until the manifest is read.
            await jobs.EnqueueAsync((_, jobToken) => RunUploadAsync(operationId, kind, archivePath, jobToken), cancellationToken).ConfigureAwait(false);
            return Result.Success(operationId);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // I/O and cancellation failures undo the lock and the partial archive. Cancellation is
            // then rethrown to the caller, while I/O errors become an upload error.
            // FileMode.CreateNew in CopyBoundedAsync throws IOException if package.zip already
            // exists, which lands here.
            coordinator.Release(owner);
            TryDelete(archivePath);
            if (exception is OperationCanceledException) throw;
            logger.LogError(exception, "Could not stage uploaded extension operation {OperationId}.", operationId);
            return Result.Failure<Guid>(new Error("extension.upload", "ذخیرهٔ فایل بارگذاری‌شده ناموفق بود."));
        }
        catch (Exception exception)
        {
            // Any other exception is treated as a queuing failure and is cleaned up the same way.
            coordinator.Release(owner);
            TryDelete(archivePath);
            logger.LogError(exception, "Could not queue uploaded extension operation {OperationId}.", operationId);
            return Result.Failure<Guid>(new Error("extension.queue", "قرار دادن عملیات نصب در صف ناموفق بود."));
        }
    }

    /// <summary>
    /// Background jobs report their stage, percent and failure message only through the journal, so
    /// this is how callers follow an operation.
    /// </summary>
    public ExtensionOperationSnapshot? GetOperation(Guid operationId) => journal.Get(operationId);

    // Thin delegations keep views on IExtensionManager.
    public Task<Result<ExtensionLicenseAnswer>> CheckLicenseAsync(ExtensionKind kind, string? packageId, string? code, CancellationToken cancellationToken = default)
        => licenseClient.CheckAsync(kind, packageId, code, cancellationToken);

    public Task<Result<ExtensionLicenseAnswer>> RedeemLicenseAsync(ExtensionKind kind, string? packageId, string? code, CancellationToken cancellationToken = default)
        => licenseClient.RedeemAsync(kind, packageId, code, cancellationToken);

    public Task<Result<ExtensionLicenseInfo>> GetLicenseInfoAsync(ExtensionKind kind, string packageId, CancellationToken cancellationToken = default)
        => licenseClient.GetInfoAsync(kind, packageId, cancellationToken);

    /// <summary>
    /// Grants a free module outright; a paid module needs a local licence grant or, failing that,
    /// a successful redemption with no candidate key.
    /// </summary>
    private async Task<Result> EnsureLicensedAsync(ExtensionKind kind, ExtensionPackageInfo package, CancellationToken cancellationToken)
    {
        // Free packages pass without any licence lookup.
        if (!package.RequiresLicense)
        {
            return Result.Success();
        }

        // The local gate is tried first, so a package already granted on this site needs no
        // network call.
        if (licenseGate.Evaluate(kind, package.PackageId, package.Tier, ModuleDistribution.Official).IsGranted)
        {
            return Result.Success();
        }

        // Without a local grant, redemption is attempted with a null code. A failed call keeps its
        // own error. An answer with Granted false becomes license_required carrying the service's
        // message.
        var redeemed = await licenseClient.RedeemAsync(kind, package.PackageId, null, cancellationToken).ConfigureAwait(false);
        if (redeemed.IsFailure)
        {
            return Result.Failure(redeemed.Error);
        }

        return redeemed.Value.Granted
            ? Result.Success()
            : Result.Failure(new Error("extension.license_required", redeemed.Value.Message));
    }

    private async Task<Result> EnsureRegisteredAsync(ExtensionKind kind, string packageId, string version, string? archiveSha256, CancellationToken cancellationToken)
    {
        // Checks the package against the registry, passing the archive hash, which is null if
        // hashing failed. An unregistered package is refused with the registry's message, and the
        // reason is logged as a warning.
        var verify = await registry.VerifyAsync(kind, packageId, version, archiveSha256, cancellationToken).ConfigureAwait(false);
        if (verify.IsFailure) return Result.Failure(verify.Error);
        var registration = verify.Value;
        if (!registration.Registered)
        {
            logger.LogWarning("Installation of {Kind}/{PackageId} {Version} refused: {Reason}.", kind, packageId, version, registration.Reason);
            return Result.Failure(new Error("extension.not_registered", registration.Message));
        }

        // For paid packages the local licence grant must also hold after registration, unless the
        // registry reports that it is bypassed. Free packages and a bypassed registry skip this
        // check.
        if (registration.Tier == ModuleLicenseTier.Paid && !registry.IsBypassed)
        {
            var grant = licenseGate.Evaluate(kind, packageId, registration.Tier, ModuleDistribution.Official);
            if (!grant.IsGranted)
            {
                return Result.Failure(new Error("extension.license_required", ExtensionGrantRefusals.Describe(grant.Reason)));
            }
        }

        return Result.Success();
    }

    private async Task RunRepositoryAsync(Guid operationId, ExtensionPackageInfo package, ExtensionReleaseInfo release, CancellationToken cancellationToken)
    {
        // Background job for a repository install: download, verify the hash and signature, then
        // hand over to InspectAndLaunchAsync. Any exception fails the operation and releases the
        // lock, with the exception message appended to the stored error.
        var archivePath = Path.Combine(OperationRoot(operationId), "package.zip");
        try
        {
            Report(operationId, ExtensionOperationStage.Downloading, 0, "در حال دانلود بسته از vsc.registry.example…");
            // DownloadUrl was checked non-blank before queuing, so on this path the empty-string
            // fallback is not reached.
            var download = await repository.DownloadAsync(
                release.DownloadUrl ?? string.Empty,
                archivePath,
                release.FileSizeBytes,
                new Progress<double>(progress => Report(operationId, ExtensionOperationStage.Downloading, (int)(progress * 100), "در حال دانلود بسته از vsc.registry.example…")),
                cancellationToken).ConfigureAwait(false);
            if (download.IsFailure)
            {
                FailAndRelease(operationId, download.Error.Message);
                return;
            }

            Report(operationId, ExtensionOperationStage.Verifying, 100, "در حال بررسی SHA-256 و امضای ECDSA بسته…");
            // The verifier checks the downloaded file against the release's SHA-256 and signature.
            // On failure the file is deleted before the operation is failed.
            var verification = packageVerifier.Verify(archivePath, release.Sha256, release.Signature);
            if (verification.IsFailure)
            {
                TryDelete(archivePath);
                FailAndRelease(operationId, verification.Error.Message);
                return;
            }

            await InspectAndLaunchAsync(
                operationId,
                package.Kind.Equals("plugin", StringComparison.Ordinal) ? ExtensionKind.Plugin : ExtensionKind.Theme,
                archivePath,
                package.PackageId,
                release.Version,
                cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Repository extension operation {OperationId} failed.", operationId);
            FailAndRelease(operationId, "آماده‌سازی نصب ناموفق بود: " + exception.Message);
        }
    }

    private async Task RunUploadAsync(Guid operationId, ExtensionKind kind, string archivePath, CancellationToken cancellationToken)
    {
        try
        {
            // No expected id or version is passed for uploads, so the identity comes from the
            // archive itself. Failures are recorded and the lock released, as in the repository
            // job.
            await InspectAndLaunchAsync(operationId, kind, archivePath, null, null, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Uploaded extension operation {OperationId} failed.", operationId);
            FailAndRelease(operationId, "آماده‌سازی فایل بارگذاری‌شده ناموفق بود: " + exception.Message);
        }
    }

    /// <summary>
    /// Final stage for both install paths. It hashes and extracts the archive, reads the manifest
    /// and verifies the package seal. Unless the package is developer-signed, it also checks
    /// registration and licence. It then rebuilds the plan, reports the install, launches the
    /// updater and stops the application. Every refusal fails the operation and releases the lock;
    /// the success path leaves the lock held while the application stops.
    /// </summary>
    private async Task InspectAndLaunchAsync(Guid operationId, ExtensionKind kind, string archivePath, string? expectedPackageId, string? expectedVersion, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Report(operationId, ExtensionOperationStage.Inspecting, 100, "در حال بازرسی ساختار و manifest بسته…");
        // Fingerprint the archive before extraction; the registry check compares this hash.
        var archiveSha256 = TryHashArchive(archivePath);
        var stagingPath = Path.Combine(OperationRoot(operationId), "staging");
        // The release's expected id and version are passed through to the stager; for uploads both
        // are null.
        var staged = ExtensionArchiveStager.InspectAndExtract(archivePath, stagingPath, kind, expectedPackageId, expectedVersion);
        TryDelete(archivePath);
        if (staged.IsFailure)
        {
            FailAndRelease(operationId, staged.Error.Message);
            return;
        }

        // The manifest is read from the staging folder to get the entry assembly and distribution
        // that seal verification needs.
        if (ReadStagedIdentity(kind, stagingPath, out var manifestError) is not { } identity)
        {
            FailAndRelease(operationId, "بستهٔ " + KindLabel(kind) + " manifest معتبر ندارد: " + manifestError);
            return;
        }

        // The unsigned-module policy is resolved from configuration and environment for this kind.
        // The seal result also supplies the distribution and the signer fingerprint used below.
        var staging = ModulePackageSealVerifier.Verify(kind, stagingPath, identity.PackageId, identity.Version, identity.EntryAssembly, configuration, environment, UnsignedModulePolicy.Resolve(kind, configuration, environment), false, identity.Distribution);
        if (!staging.IsValid)
        {
            FailAndRelease(operationId, "بستهٔ " + KindLabel(kind) + " امضای معتبر ندارد: " + staging.Error);
            return;
        }

        // Uploads started with no id or version in the journal. From here the snapshot carries the
        // staged package's identity.
        UpdateIdentity(operationId, staged.Value.PackageId, staged.Value.Version);

        // Developer-built or privately signed packages skip the repository registration and licence check.
        if (!ModuleDistributions.IsDeveloperSigned(staging.Distribution))
        {
            // Packages that are not developer-signed go through the registry with the
            // pre-extraction hash. A refusal stops the install before any plan or updater work.
            var registration = await EnsureRegisteredAsync(kind, staged.Value.PackageId, staged.Value.Version, archiveSha256, cancellationToken).ConfigureAwait(false);
            if (registration.IsFailure)
            {
                FailAndRelease(operationId, registration.Error.Message);
                return;
            }
        }
        else
        {
            // Developer-signed packages are only logged, with their signer fingerprint or
            // "unknown" when none was reported.
            logger.LogInformation(
                "Installing {Distribution} {Kind} {PackageId} v{Version}, signed by developer key {Fingerprint}. No repository or licence check applies.",
                staging.Distribution == ModuleDistribution.DeveloperBuilt ? "developer-built" : "private",
                KindName(kind), staged.Value.PackageId, staged.Value.Version, staging.SignerFingerprint ?? "unknown");
        }

        // The plan is rebuilt from the staged package's own version range and dependencies. An
        // upload therefore gets the same compatibility, downgrade and dependency checks as a
        // repository release. Both a plan failure and a blocked plan end the operation with the
        // plan's message.
        var plan = BuildPlan(kind, staged.Value.PackageId, staged.Value.DisplayName, staged.Value.Version, staged.Value.PlatformVersionRange, staged.Value.Dependencies);
        if (plan.IsFailure || !plan.Value.CanProceed)
        {
            FailAndRelease(operationId, plan.IsFailure ? plan.Error.Message : plan.Value.Summary);
            return;
        }
        // A package id that IsRuntimeManaged does not accept can't replace a directory at runtime,
        // so the operation ends here.
        if (!IsRuntimeManaged(kind, staged.Value.PackageId))
        {
            FailAndRelease(operationId, "این شناسه متعلق به یک قالب RCL/build-time است و از مخزن runtime قابل جایگزینی نیست.");
            return;
        }

        Report(operationId, ExtensionOperationStage.Staged, 100, "بسته با موفقیت استخراج شد؛ در حال ساخت inventory دقیق فایل‌ها…");

        // The install is reported before the updater is launched. It is marked update or install
        // from the plan, and sideload when no expected id was given.
        await licenseClient.ReportInstalledAsync(
            kind,
            staged.Value.PackageId,
            staged.Value.Version,
            plan.Value.IsUpdate ? "update" : "install",
            expectedPackageId is null ? "sideload" : "repository",
            cancellationToken).ConfigureAwait(false);

        Report(operationId, ExtensionOperationStage.AwaitingActivation, 100, "در حال اجرای Zenvavel.Updater.exe…");
        var request = ReplaceDirectoryRequest(operationId, staged.Value, stagingPath);
        // The request file is written into the operation's journal folder. If launching fails, the
        // operation fails and the application keeps running.
        var launched = updater.Launch(Path.Combine(journal.OperationRoot(operationId), "update-request.json"), request);
        if (launched.IsFailure)
        {
            FailAndRelease(operationId, launched.Error.Message);
            return;
        }

        Report(operationId, ExtensionOperationStage.StoppingHost, 100, "سایت برای جایگزینی کامل پوشه متوقف و سپس خودکار راه‌اندازی می‌شود…");
        logger.LogInformation("Offline updater launched for {Kind} {PackageId} v{Version}, operation {OperationId}.", kind, staged.Value.PackageId, staged.Value.Version, operationId);
        // Stopping the application is the last step and is reached only after the updater launched
        // successfully.
        updater.StopApplicationAfterResponse($"a {KindName(kind)} directory replacement ({staged.Value.PackageId} v{staged.Value.Version})");
    }

    /// <summary>
    /// Builds an install plan in a fixed order: runtime management, platform version range,
    /// per-dependency decisions, then the version comparison. A blocked plan is returned as a
    /// success with CanProceed false and a reason, so callers must check CanProceed.
    /// </summary>
    private Result<ExtensionInstallPlan> BuildPlan(ExtensionKind kind, string packageId, string displayName, string targetVersion, string? platformVersionRange, IReadOnlyList<ExtensionDependency> dependencies)
    {
        var installed = InstalledVersion(kind, packageId);
        if (!IsRuntimeManaged(kind, packageId))
        {
            return Result.Success(new ExtensionInstallPlan(kind, packageId, displayName, targetVersion, installed, installed is not null, false, "این شناسه متعلق به قالب RCL/build-time است و فقط همراه هسته قابل بروزرسانی است.", []));
        }

        // A blank range means any platform version is accepted. Otherwise the current system
        // version must satisfy the range, and a mismatch returns a blocked plan with no dependency
        // decisions.
        if (!string.IsNullOrWhiteSpace(platformVersionRange) && !ExtensionIdentity.SatisfiesVersionRange(platformVersionRange, systemVersion.CurrentVersion))
        {
            return Result.Success(new ExtensionInstallPlan(kind, packageId, displayName, targetVersion, installed, installed is not null, false, $"این نسخه با هستهٔ {systemVersion.CurrentVersion} سازگار نیست (نیازمندی: {platformVersionRange}).", []));
        }

        var decisions = dependencies.Select(dependency =>
        {
            // Dependency kinds are compared case-insensitively here, and anything other than
            // "theme" is treated as a plugin.
            var dependencyKind = dependency.Kind.Equals("theme", StringComparison.OrdinalIgnoreCase) ? ExtensionKind.Theme : ExtensionKind.Plugin;
            var dependencyVersion = InstalledVersion(dependencyKind, dependency.PackageId);
            // A dependency is satisfied only when it is installed and either has no range or its
            // installed version lies within the range. For example, installed "2.1.0" with an
            // empty range is satisfied, while a missing dependency never is.
            var satisfied = dependencyVersion is not null
                && (string.IsNullOrWhiteSpace(dependency.VersionRange) || ExtensionIdentity.SatisfiesVersionRange(dependency.VersionRange, dependencyVersion));
            var message = dependencyVersion is null
                ? "نصب نشده است. ابتدا این وابستگی را از مخزن نصب کنید."
                : satisfied
                    ? "نسخهٔ " + dependencyVersion + " نصب است."
                    : $"نسخهٔ نصب‌شده {dependencyVersion} با بازهٔ {dependency.VersionRange} سازگار نیست.";
            return new ExtensionDependencyDecision(dependency.Kind, dependency.PackageId, dependency.VersionRange, dependencyVersion, satisfied, message);
        }).ToList();

        // Same version uses ordinal string equality. Older means installed, not equal, and not
        // newer. When either string fails to parse, IsNewer returns true for any difference, so
        // such a pair is never counted as older.
        var sameVersion = installed is not null && installed.Equals(targetVersion, StringComparison.Ordinal);
        var older = installed is not null && !sameVersion && !IsNewer(targetVersion, installed);
        // Reinstalling the same version is blocked, as are a downgrade and any unmet dependency.
        var installable = decisions.All(decision => decision.IsSatisfied) && !sameVersion && !older;
        // The summary follows a fixed priority: same version, then downgrade, then unmet
        // dependencies, then fresh install, then update. With installed "2.0.0" and target
        // "2.0.0", the same-version message wins even if dependencies are also unmet.
        var summary = sameVersion
            ? $"نسخهٔ {targetVersion} هم‌اکنون نصب است."
            : older
                ? $"کاهش نسخه از {installed} به {targetVersion} از این مسیر مجاز نیست."
                : decisions.Any(decision => !decision.IsSatisfied)
                    ? "یک یا چند وابستگی آماده نیست؛ نصب برای جلوگیری از خرابی متوقف شد."
                    : installed is null
                        ? $"نسخهٔ {targetVersion} آمادهٔ نصب است. پس از restart افزونه/قالب قابل استفاده خواهد بود."
                        : $"بروزرسانی از {installed} به {targetVersion} آماده است؛ پوشهٔ قبلی کامل جایگزین می‌شود.";
        return Result.Success(new ExtensionInstallPlan(kind, packageId, displayName, targetVersion, installed, installed is not null, installable, summary, decisions));
    }

    /// <summary>
    /// Null or blank input means no dependencies, and a JSON null also deserializes to an empty
    /// list.
    /// </summary>
    private static Result<IReadOnlyList<ExtensionDependency>> ParseDependencies(string? json)
    {
        try
        {
            var dependencies = JsonSerializer.Deserialize<List<ExtensionDependency>>(string.IsNullOrWhiteSpace(json) ? "[]" : json, Json) ?? [];
            // Any one bad entry rejects the whole list. That covers more than 64 entries, a kind
            // other than exactly lowercase "plugin" or "theme", a non-canonical id, or an invalid
            // range. A kind of "Plugin" fails here even though BuildPlan would accept it
            // case-insensitively.
            if (dependencies.Count > 64
                || dependencies.Any(static dependency => dependency.Kind is not "plugin" and not "theme"
                    || !ExtensionIdentity.IsCanonicalId(dependency.PackageId)
                    || !ExtensionIdentity.IsValidVersionRange(dependency.VersionRange)))
            {
                return Result.Failure<IReadOnlyList<ExtensionDependency>>(new Error("extension.dependencies", "اطلاعات وابستگی release معتبر نیست."));
            }

            return Result.Success<IReadOnlyList<ExtensionDependency>>(dependencies);
        }
        catch (JsonException)
        {
            // Malformed JSON becomes a dependencies error instead of an exception.
            return Result.Failure<IReadOnlyList<ExtensionDependency>>(new Error("extension.dependencies", "اطلاعات وابستگی release قابل خواندن نیست."));
        }
    }

    /// <summary>
    /// Builds the updater's replace-directory request. The target root is the configured plugins or
    /// themes path, resolved against the content root and created if missing. The backup, log and
    /// result paths all sit in the operation's folder.
    /// </summary>
    private UpdaterRequest ReplaceDirectoryRequest(Guid operationId, StagedExtensionPackage package, string stagingPath)
    {
        var operationRoot = journal.OperationRoot(operationId);
        var targetRoot = package.Kind == ExtensionKind.Plugin
            ? Path.GetFullPath(Path.Combine(environment.ContentRootPath, zenvavelOptions.Value.PluginsPath))
            : Path.GetFullPath(Path.Combine(environment.ContentRootPath, zenvavelOptions.Value.ThemesPath));
        Directory.CreateDirectory(targetRoot);
        return new UpdaterRequest
        {
            SchemaVersion = 1,
            OperationId = operationId.ToString("N"),
            Operation = "replace-directory",
            Product = updateOptions.CurrentValue.ProductCode,
            Version = package.Version,
            AppPath = updater.ContentRootPath,
            StagingPath = Path.GetFullPath(stagingPath),
            BackupPath = Path.Combine(operationRoot, "backup"),
            LogPath = Path.Combine(operationRoot, "updater.log"),
            TargetKind = KindName(package.Kind),
            TargetId = package.PackageId,
            TargetRoot = targetRoot,
            ResultPath = journal.ResultPath(operationId),
            Files = [.. package.Files.Select(file => new UpdaterFile(file.Path, file.Size, file.Sha256))]
        };
    }

    /// <summary>
    /// Both start paths require the updater to be present; only repository installs also need the
    /// site to be registered. The missing-updater message includes the configured updater path.
    /// </summary>
    private Result ValidateStartPrerequisites(bool requireRepository)
    {
        // Installing from the repository needs a registered site; staging an uploaded package does not.
        if (requireRepository && !repository.IsRegistered)
        {
            return Result.Failure(new Error("extension.not_registered", "سایت ابتدا باید در سرویس کنترل نسخه ثبت شود."));
        }

        return updater.IsAvailable
            ? Result.Success()
            : Result.Failure(new Error("extension.no_updater", "Zenvavel.Updater.exe در مسیر تنظیم‌شده یافت نشد (" + updater.UpdaterPath + ")."));
    }

    /// <summary>
    /// Looks the id up in the plugin catalog or theme registry, depending on kind. Null means not
    /// installed, which BuildPlan and Enrich treat as no current version.
    /// </summary>
    private string? InstalledVersion(ExtensionKind kind, string packageId) => kind == ExtensionKind.Plugin
        ? pluginCatalog.Find(packageId)?.Version
        : themeRegistry.Find(packageId)?.Version;

    /// <summary>
    /// Every plugin and theme package is currently treated as runtime-managed.
    /// </summary>
    private static bool IsRuntimeManaged(ExtensionKind kind, string packageId) => true;

    private void UpdateIdentity(Guid operationId, string packageId, string version) => journal.SetIdentity(operationId, packageId, version);

    private void Report(Guid operationId, ExtensionOperationStage stage, int percent, string message) => journal.Report(operationId, stage, percent, message);

    /// <summary>
    /// Ends an operation early: it records the error in the journal, then releases the lock under
    /// the same owner key that was used to acquire it.
    /// </summary>
    private void FailAndRelease(Guid operationId, string error)
    {
        Fail(operationId, error);
        coordinator.Release(Owner(operationId));
    }

    /// <summary>
    /// Records the failure without releasing the lock. It serves the upload path, where the caller
    /// releases the lock itself.
    /// </summary>
    private void Fail(Guid operationId, string error) => journal.Fail(operationId, error);

    /// <summary>
    /// Copies the upload to a new file in 80 KiB chunks, counting bytes as they arrive. The count
    /// is checked before each write, so the file never exceeds maxBytes. An empty stream is
    /// rejected after the loop, and the caller deletes the partial file on any failure.
    /// </summary>
    private static async Task<Result> CopyBoundedAsync(Stream source, string destination, long maxBytes, CancellationToken cancellationToken)
    {
        var buffer = new byte[80 * 1024];
        long total = 0;
        // FileMode.CreateNew throws if the file already exists, and FileShare.None keeps other
        // handles off the file while it is written.
        await using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, useAsync: true);
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > maxBytes)
            {
                // The limit is shown in whole MiB: 104,857,600 / 1,048,576 = 100.
                return Result.Failure(new Error("extension.upload_size", $"حجم فایل ZIP بیش از {maxBytes / 1_048_576} مگابایت است."));
            }

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        return total == 0 ? Result.Failure(new Error("extension.upload_empty", "فایل بارگذاری‌شده خالی است.")) : Result.Success();
    }

    private string OperationRoot(Guid operationId) => journal.OperationRoot(operationId);

    /// <summary>
    /// The lock owner key is "extension:" followed by the id as 32 hex digits without hyphens ("N"
    /// format). FailAndRelease rebuilds it from the id, so acquire and release use the same key.
    /// </summary>
    private static string Owner(Guid operationId) => "extension:" + operationId.ToString("N");

    private static string KindName(ExtensionKind kind) => kind == ExtensionKind.Plugin ? "plugin" : "theme";

    private static string KindLabel(ExtensionKind kind) => kind == ExtensionKind.Plugin ? "افزونه" : "قالب";

    /// <summary>
    /// Reads id, version, entry assembly and distribution from the staged manifest, using the theme
    /// or plugin reader according to kind. Null means the manifest couldn't be read, and error then
    /// holds the reason.
    /// </summary>
    private static (string PackageId, string Version, string EntryAssembly, ModuleDistribution Distribution)? ReadStagedIdentity(ExtensionKind kind, string stagingPath, out string? error)
    {
        if (kind == ExtensionKind.Theme)
        {
            return ThemeManifestReader.TryRead(stagingPath, out var theme, out error)
                ? (theme.Id, theme.Version, ThemeManifestReader.EntryAssemblyOf(theme), ModuleDistributions.Parse(theme.Distribution))
                : null;
        }

        // A plugin without an entry assembly defaults to its id plus ".dll", so id "sample.blog"
        // gives "sample.blog.dll".
        return PluginManifestReader.TryRead(stagingPath, out var plugin, out error)
            ? (plugin.Id, plugin.Version, string.IsNullOrWhiteSpace(plugin.EntryAssembly) ? plugin.Id + ".dll" : plugin.EntryAssembly, ModuleDistributions.Parse(plugin.Distribution))
            : null;
    }

    private static bool IsNewer(string candidate, string installed)
    {
        // Parsed versions are compared when both strings parse. Otherwise any textual difference
        // counts as newer: "beta" against "alpha" gives true, and equal strings give false.
        if (!ExtensionIdentity.TryParseVersion(candidate, out var candidateVersion)
            || !ExtensionIdentity.TryParseVersion(installed, out var installedVersion))
        {
            return !candidate.Equals(installed, StringComparison.Ordinal);
        }

        return candidateVersion > installedVersion;
    }

    private static Error BusyError() => new("extension.busy", "عملیات بروزرسانی/نصب دیگری در حال اجراست؛ پس از پایان دوباره تلاش کنید.");

    /// <summary>
    /// Best-effort removal: a missing file is a no-op, and an IOException during deletion is
    /// ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Carries the three results of ResolveAsync. Its positional form lets
    /// StartRepositoryOperationAsync deconstruct it in one statement.
    /// </summary>
    private sealed record ResolvedRelease(ExtensionPackageInfo Package, ExtensionReleaseInfo Release, ExtensionInstallPlan Plan);
}
