/*
 * Installs a site end to end: it registers with the update service (or skips that when licensing
 * is bypassed), builds a private service container aimed at the requested database, migrates it,
 * then either restores a bundled backup package or seeds reference data, a SuperAdmin, settings,
 * layout parts and SQL scripts. Finally it writes configuration and stores the activation lease.
 * Each stage reports failure as an InstallOutcome instead of throwing, so ExecuteAsync stops at
 * the first fatal step, while settings, layout seeding and lease storage only log warnings.
 * Registration values travel in SiteIdentity from RegisterWithUpdateServiceAsync into
 * WriteConfigurationAsync.
 */
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Configuration;
using Zenvavel.Framework.Core.Options;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Framework.Infrastructure.Backups.Database;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Infrastructure.Data.Interceptors;
using Zenvavel.Framework.Infrastructure.Data.MultiTenancy;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Geo.Services;
using Zenvavel.Platform.Features.Identity;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Installer.Models;
using Zenvavel.Platform.Features.Installer.Services;
using Zenvavel.Platform.Features.Settings;
using Zenvavel.Platform.Features.Settings.Services;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Composition.Installation;

/// <summary>
/// اجرای نصب سایت: ثبت در سرویس کنترل نسخه، ساخت پایگاه‌داده، بازیابی از پشتیبان یا درج داده‌های اولیه و مدیر کل، و نوشتن پیکربندی.
/// </summary>
internal sealed class InstallOrchestrator : IInstallOrchestrator
{
    /// <summary>
    /// Collaborators are assigned once in the constructor and shared by every step of ExecuteAsync
    /// and its helpers.
    /// </summary>
    private DatabaseConnectionBuilder _connectionBuilder;
    private SeedScriptRunner _seedScriptRunner;
    private RestorePayloadLocator _restorePayloadLocator;
    private SqlServerDatabaseRestorer _databaseRestorer;

    private IBackupSourceRegistry _backupSources;

    private IWritableConfigStore _configStore;

    private IClock _clock;
    private ICurrentUser _currentUser;
    private Microsoft.Extensions.Caching.Hybrid.HybridCache _cache;
    private IUpdateServiceClient _updateClient;
    private ISiteLeaseStore _leaseStore;
    private ISystemVersionProvider _systemVersion;
    private ISiteLicenseBypass _licenseBypass;
    private ILogger<InstallOrchestrator> _logger;

    public InstallOrchestrator(DatabaseConnectionBuilder connectionBuilder, SeedScriptRunner seedScriptRunner, RestorePayloadLocator restorePayloadLocator,
        SqlServerDatabaseRestorer databaseRestorer, IBackupSourceRegistry backupSources, IWritableConfigStore configStore, IClock clock, ICurrentUser currentUser, Microsoft.Extensions.Caching.Hybrid.HybridCache cache,
        IUpdateServiceClient updateClient, ISiteLeaseStore leaseStore, ISystemVersionProvider systemVersion, ISiteLicenseBypass licenseBypass, ILogger<InstallOrchestrator> logger)
    {
        _connectionBuilder = connectionBuilder;
        _seedScriptRunner = seedScriptRunner;
        _restorePayloadLocator = restorePayloadLocator;
        _databaseRestorer = databaseRestorer;
        _backupSources = backupSources;
        _configStore = configStore;
        _clock = clock;
        _currentUser = currentUser;
        this._cache = cache;
        _updateClient = updateClient;
        _leaseStore = leaseStore;
        _systemVersion = systemVersion;
        _licenseBypass = licenseBypass;
        this._logger = logger;
    }

    /// <inheritdoc />
    public async Task<InstallOutcome> ExecuteAsync(InstallRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The connection string and normalized schema are computed once and reused by EF Core, the
        // seed scripts, the restorer and the configuration write. A null schema means none was
        // given; it is dropped from configuration and mapped to "dbo" when restoring.
        string connectionString = _connectionBuilder.Build(request.Database);
        string? schema = ZenvavelSchema.Normalize(request.Database.Schema);

        // Registration runs before any database work, so a refused or failed registration returns
        // without touching the target server.
        Result<SiteIdentity> registration = await RegisterWithUpdateServiceAsync(request, cancellationToken).ConfigureAwait(false);
        if (registration.IsFailure)
        {
            return new InstallOutcome(false, registration.Error.Message);
        }

        SiteIdentity identity = registration.Value;
        // A standalone container is wired to the request's connection string, so the DbContext,
        // Identity stores and seeders all work against the database being installed rather than
        // anything the running app is configured with.
        ServiceCollection services = new ServiceCollection();
        services.AddLogging();
        // A single interceptor instance, built from the orchestrator's clock and current user, is
        // attached to every PlatformDbContext this container creates.
        AuditableEntityInterceptor auditInterceptor = new AuditableEntityInterceptor(_clock, _currentUser);
        services.AddDbContext<PlatformDbContext>(options =>
            options.UseZenvavelSqlServer(connectionString, schema).AddInterceptors(auditInterceptor));
        services.AddIdentityCore<AppUser>(IdentityOptionsSetup.Configure)
            .AddRoles<AppRole>()
            .AddEntityFrameworkStores<PlatformDbContext>();
        services.AddScoped<GeographicRegionSeeder>();
        // The fixed PrimarySiteContext instance is registered as ISiteContext; SettingsService
        // later resolves it from this container together with ISiteQueryScope.
        services.AddSingleton<ISiteContext>(PrimarySiteContext.Instance);
        services.AddZenvavelSiteDataScope();

        // The provider and scope are disposed asynchronously on every return path, which also
        // disposes the scoped DbContext and Identity managers.
        await using ServiceProvider provider = services.BuildServiceProvider();
        await using AsyncServiceScope scope = provider.CreateAsyncScope();
        IServiceProvider scopedServices = scope.ServiceProvider;
        // The context is scoped, so it is the same instance that the Identity stores and
        // GeographicRegionSeeder resolve from this scope, and the one later handed to
        // SettingsService and the layout seeder.
        PlatformDbContext dbContext = ServiceProviderServiceExtensions.GetRequiredService<PlatformDbContext>(scopedServices);

        try
        {
            // Migration creates or updates the schema and must succeed before either the restore
            // or the seeding branch, since both write into its tables.
            await dbContext.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LoggerExtensions.LogError(_logger, exception, "Installation failed while creating or migrating the database.");
            return new InstallOutcome(false,
                "ساخت یا مهاجرت پایگاه‌داده ناموفق بود. اطلاعات اتصال و دسترسی ساخت پایگاه‌داده را بررسی کنید.");
        }

        // The restore branch replaces geographic seeding, administrator creation, settings and
        // seed scripts; the package's data supplies them instead.
        if (request.RestoreFromBackup)
        {
            InstallOutcome restored = await RestoreFromPayloadAsync(request, connectionString, cancellationToken).ConfigureAwait(false);
            if (!restored.Success)
            {
                return restored;
            }

            try
            {
                // Configuration is written only after a successful restore, so a failed restore
                // returns before anything is written.
                await WriteConfigurationAsync(request, connectionString, schema, identity.Configuration, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LoggerExtensions.LogError(_logger, exception, "The restore installation failed while writing configuration.");
                return new InstallOutcome(false,
                    "نوشتن فایل تنظیمات ناموفق بود. دسترسی نوشتن به پوشه برنامه را بررسی کنید.");
            }

            // Accept returning null means the lease was not stored; this only logs, and the
            // install still reports success. Lease is null when licensing is bypassed, which skips
            // the call.
            if (identity.Lease is not null && _leaseStore.Accept(identity.Lease) is null)
            {
                LoggerExtensions.LogWarning(_logger, "The activation lease issued at registration could not be stored.");
            }

            LoggerExtensions.LogWarning(_logger, "Zenvavel was installed by restoring a backup package.");
            // restored.Message is empty unless tables were skipped, in which case the
            // skipped-table notice is appended to the success text.
            return new InstallOutcome(true,
                "بازیابی با موفقیت انجام شد. سایت با اطلاعات پشتیبان راه‌اندازی مجدد می‌شود. " + restored.Message);
        }

        try
        {
            // Geographic data is seeded before the administrator and settings, and a failure here
            // is fatal.
            await ServiceProviderServiceExtensions.GetRequiredService<GeographicRegionSeeder>(scopedServices)
                .SeedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LoggerExtensions.LogError(_logger, exception, "Installation failed while seeding geographic reference data.");
            return new InstallOutcome(false, "درج اطلاعات اولیه کشورها، استان‌ها و شهرها ناموفق بود.");
        }

        // A null result means the administrator exists, either created now or already present; any
        // other value is the failure to return.
        InstallOutcome? administratorFailure = await CreateAdministratorAsync(scopedServices, request, cancellationToken).ConfigureAwait(false);
        if (administratorFailure is not null)
        {
            return administratorFailure;
        }

        // SettingsService is built by hand from the install DbContext, the orchestrator's
        // HybridCache and the container's site context and query scope.
        SettingsService settings = new SettingsService(dbContext, _cache,
            ServiceProviderServiceExtensions.GetRequiredService<ISiteContext>(scopedServices),
            ServiceProviderServiceExtensions.GetRequiredService<ISiteQueryScope>(scopedServices));
        // Site and panel settings failures are logged and do not stop the install.
        Result siteSaved = await settings.SaveAsync(new SiteSettings
        {
            SiteName = request.SiteTitle,
            DefaultCulture = request.Culture,
            AdminEmail = request.AdminEmail
        }, cancellationToken).ConfigureAwait(false);
        if (siteSaved.IsFailure)
        {
            LoggerExtensions.LogWarning(_logger, "Site settings were not persisted during install: {Error}", siteSaved.Error.Message);
        }

        Result panelSaved = await settings.SaveAsync(PanelUiSettings.CreateInstallDefaults(), cancellationToken).ConfigureAwait(false);
        if (panelSaved.IsFailure)
        {
            LoggerExtensions.LogWarning(_logger, "Panel UI settings were not persisted during install: {Error}", panelSaved.Error.Message);
        }

        try
        {
            // Layout seeding receives the same SettingsService and site title; any exception is
            // logged as a warning only.
            await new DefaultLayoutPartSeeder(dbContext, settings, _logger).SeedAsync(request.SiteTitle, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LoggerExtensions.LogWarning(_logger, exception, "The default header and footer could not be seeded during install.");
        }

        try
        {
            // Seed scripts run over the raw connection string after the EF Core work. On failure
            // the database already holds the role, administrator and settings, which a later rerun
            // finds and reuses in CreateAdministratorAsync.
            await _seedScriptRunner.RunAsync(connectionString, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LoggerExtensions.LogError(_logger, exception, "Installation failed while running seed scripts.");
            return new InstallOutcome(false,
                "اجرای اسکریپت‌های داده اولیه ناموفق بود. فایل‌های SQL پوشه نصب را بررسی کنید.");
        }

        try
        {
            // Configuration is the last fatal step, so any earlier failure returns before
            // configuration is written.
            await WriteConfigurationAsync(request, connectionString, schema, identity.Configuration, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LoggerExtensions.LogError(_logger, exception, "Installation failed while writing configuration.");
            return new InstallOutcome(false,
                "نوشتن فایل تنظیمات ناموفق بود. دسترسی نوشتن به پوشه برنامه را بررسی کرده و دوباره تلاش کنید.");
        }

        // As in the restore branch, a lease that cannot be stored only produces a warning.
        if (identity.Lease is not null && _leaseStore.Accept(identity.Lease) is null)
        {
            LoggerExtensions.LogWarning(_logger, "The activation lease issued at registration could not be stored.");
        }

        LoggerExtensions.LogInformation(_logger, "Zenvavel installation completed successfully.");
        return new InstallOutcome(true, "نصب با موفقیت انجام شد. سیستم راه‌اندازی مجدد می‌شود.");
    }

    /// <summary>
    /// بازیابی از بستهٔ پشتیبان همراه برنامه: بسته نصب نمی‌شود — محتویاتش بازیابی می‌گردد.
    /// </summary>
    private async Task<InstallOutcome> RestoreFromPayloadAsync(InstallRequest request, string connectionString,
        CancellationToken cancellationToken)
    {
        // A null payload means no restore package was found next to the site.
        RestorePayload payload = _restorePayloadLocator.Find();
        if (payload is null)
        {
            return new InstallOutcome(false,
                "بستهٔ پشتیبان کنار سایت پیدا نشد. فایل zenvavel-restore/backup.pbz را بررسی کنید.");
        }

        Result<BackupArchiveReader> opened = BackupArchiveReader.Open(payload.ArchivePath);
        if (opened.IsFailure)
        {
            return new InstallOutcome(false, opened.Error.Message);
        }

        using BackupArchiveReader reader = opened.Value;
        // Only encrypted packages need the passphrase. An unlock failure is also returned keyed by
        // RestorePassphrase so the message can be shown on that field.
        if (reader.Manifest.IsEncrypted)
        {
            Result unlocked = reader.Unlock(request.RestorePassphrase);
            if (unlocked.IsFailure)
            {
                return new InstallOutcome(false, unlocked.Error.Message, new Dictionary<string, string[]>(StringComparer.Ordinal)
                {
                    ["RestorePassphrase"] = new[] { unlocked.Error.Message }
                });
            }
        }

        // One warnings dictionary is shared by every segment context; its contents are never read
        // here.
        Dictionary<string, string> noWarnings = new(StringComparer.OrdinalIgnoreCase);
        // Stays empty unless the database restore reports skipped tables, and drives the warning
        // built at the end.
        IReadOnlyList<string> skippedTables = Array.Empty<string>();

        // The database segment is optional. Its entry name defaults to "database.pbd" and its
        // format to Native, and any other format is rejected before anything is read.
        if (reader.Manifest.HasSegment("database"))
        {
            BackupSegmentInfo database = reader.Manifest.Segment("database");
            string entry = database.Meta("entry") ?? "database.pbd";
            if (!string.Equals(database.Meta("format") ?? "Native", "Native", StringComparison.OrdinalIgnoreCase))
            {
                return new InstallOutcome(false,
                    "این بسته با قالب پیشرفتهٔ پایگاه‌داده ساخته شده و از نصب‌کننده قابل بازیابی نیست. بسته‌ای با قالب پیش‌فرض پوشش تهیه کنید.");
            }

            // The dump stream comes from the database segment context and is disposed by the await
            // using block below once the restore finishes.
            Stream dump = await reader.CreateSegmentContext("database", noWarnings, NullBackupProgress.Instance)
                .OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
            await using (dump)
            {
                // SchemaMap renames the package's schema to the target schema, and
                // SkipMissingTables lets tables with no counterpart in the new database be skipped
                // and reported instead of failing the restore.
                Result<DatabaseRestoreReport> restored = await _databaseRestorer.RestoreAsync(dump, connectionString,
                    new DatabaseRestoreOptions
                    {
                        SchemaMap = BuildSchemaMap(database.Meta("schema"), request.Database.Schema),
                        SkipMissingTables = true
                    }, NullBackupProgress.Instance, cancellationToken).ConfigureAwait(false);
                if (restored.IsFailure)
                {
                    LoggerExtensions.LogError(_logger, "The restore installation failed: {Error}", restored.Error.Message);
                    return new InstallOutcome(false, restored.Error.Message);
                }

                LoggerExtensions.LogInformation(_logger, "Restored {TableCount} tables and {RowCount} rows from the backup package.", restored.Value.TableCount, restored.Value.RowCount);
                // Skipped tables are kept so the final message can list them; the restore itself
                // still counts as a success.
                if (restored.Value.SkippedTables.Count > 0)
                {
                    skippedTables = restored.Value.SkippedTables;
                    LoggerExtensions.LogWarning(_logger, "{Count} tables in the package have no counterpart in the new database and were skipped (their plugin has not created its schema yet): {Tables}",
                        skippedTables.Count, string.Join(", ", skippedTables));
                }
            }
        }

        // Only media, extensions and configuration segments are restored, in manifest order and
        // always after the database. A segment with no registered source is passed over silently,
        // and the first failing segment stops the restore.
        IEnumerable<BackupSegmentInfo> rest = reader.Manifest.Segments.Where(candidate =>
                candidate.Id is "media" or "extensions" or "configuration");
        foreach (BackupSegmentInfo segment in rest)
        {
            IBackupSource? source = _backupSources.Find(segment.Id);
            if (source is null)
            {
                continue;
            }

            IBackupReadContext context = reader.CreateSegmentContext(segment.Id, noWarnings, NullBackupProgress.Instance);
            Result restored = await source.RestoreAsync(context, cancellationToken).ConfigureAwait(false);
            if (restored.IsFailure)
            {
                LoggerExtensions.LogError(_logger, "The restore installation failed on segment {Segment}: {Error}", segment.Id, restored.Error.Message);
                return new InstallOutcome(false, "بازیابی «" + segment.Title + "» ناموفق بود: " + restored.Error.Message);
            }
        }

        // The warning lists at most four table names. With six skipped tables it shows the count
        // 6, the first four names and a trailing ellipsis; with three it shows all three and no
        // ellipsis.
        string warning = skippedTables.Count == 0
            ? string.Empty
            : $"{skippedTables.Count:N0} جدول متعلق به افزونه‌ها بازیابی نشد چون هنوز ساخته نشده‌اند " +
              $"({string.Join("، ", skippedTables.Take(4))}" + (skippedTables.Count > 4 ? " و …" : string.Empty) +
              "). پس از راه‌اندازی سایت و فعال شدن افزونه‌ها، همان بستهٔ پشتیبان را دوباره بازیابی کنید.";
        return new InstallOutcome(true, warning);
    }

    /// <summary>
    /// Builds a one-entry rename map only when the schemas differ, compared case-insensitively
    /// after each null falls back to "dbo". If Normalize yields null for the package and "shop" for
    /// the target, the map is {dbo → shop}; if both end up "dbo", the map is empty and tables keep
    /// their schema.
    /// </summary>
    private static Dictionary<string, string> BuildSchemaMap(string? sourceSchema, string? targetSchema)
    {
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        string source = ZenvavelSchema.Normalize(sourceSchema) ?? "dbo";
        string target = ZenvavelSchema.Normalize(targetSchema) ?? "dbo";
        if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            map[source] = target;
        }

        return map;
    }

    /// <summary>
    /// Returns null on success or when a SuperAdmin already exists, and an InstallOutcome on
    /// failure. The role is created only if it is missing, so a rerun reuses it.
    /// </summary>
    private async Task<InstallOutcome?> CreateAdministratorAsync(IServiceProvider services, InstallRequest request, CancellationToken cancellationToken)
    {
        RoleManager<AppRole> roleManager = ServiceProviderServiceExtensions.GetRequiredService<RoleManager<AppRole>>(services);
        UserManager<AppUser> userManager = ServiceProviderServiceExtensions.GetRequiredService<UserManager<AppUser>>(services);

        if (!await roleManager.RoleExistsAsync("SuperAdmin").ConfigureAwait(false))
        {
            AppRole role = new AppRole("SuperAdmin")
            {
                Description = "دسترسی کامل به سیستم. از تمام بررسی‌های مجوز عبور می‌کند.",
                IsSystemRole = true
            };
            IdentityResult roleResult = await roleManager.CreateAsync(role).ConfigureAwait(false);
            if (!roleResult.Succeeded)
            {
                LoggerExtensions.LogError(_logger, "Installation failed to create the SuperAdmin role: {Errors}", Describe(roleResult));
                return new InstallOutcome(false, "ساخت نقش مدیر کل ناموفق بود.");
            }
        }

        // Any existing SuperAdmin means the request's administrator fields are ignored and no
        // second account is created.
        if ((await userManager.GetUsersInRoleAsync("SuperAdmin").ConfigureAwait(false)).Count > 0)
        {
            LoggerExtensions.LogInformation(_logger, "A SuperAdmin already exists; skipping administrator creation.");
            return null;
        }

        AppUser administrator = new AppUser
        {
            UserName = request.AdminUserName,
            Email = request.AdminEmail,
            EmailConfirmed = true,
            DisplayName = request.AdminUserName,
            IsActive = true,
            RegistrationSource = "installer",
            RegistrationConfirmedOnUtc = _clock.UtcNow
        };
        // A null password is passed as an empty string, so Identity rejects it through password
        // validation with field errors instead of throwing on a null argument.
        IdentityResult createResult = await userManager.CreateAsync(administrator, request.AdminPassword ?? string.Empty).ConfigureAwait(false);
        if (!createResult.Succeeded)
        {
            // Identity errors are grouped under the form fields they concern so the installer can
            // show them next to each input.
            return new InstallOutcome(false, "ساخت حساب مدیر ناموفق بود.",
                MapAdminErrors(createResult));
        }

        IdentityResult roleAssignment = await userManager.AddToRoleAsync(administrator, "SuperAdmin").ConfigureAwait(false);
        if (!roleAssignment.Succeeded)
        {
            LoggerExtensions.LogError(_logger, "Installation failed to assign the SuperAdmin role: {Errors}",
                Describe(roleAssignment));
            return new InstallOutcome(false, "اختصاص نقش مدیر کل ناموفق بود.");
        }

        // The Identity calls above take no token, so cancellation is checked only here, after the
        // account and role assignment exist.
        cancellationToken.ThrowIfCancellationRequested();
        return null;
    }

    /// <summary>
    /// Produces the configuration entries and lease that later steps persist. When licensing is
    /// bypassed it returns an empty dictionary and a null lease, so no update keys are written and
    /// no lease is stored.
    /// </summary>
    private async Task<Result<SiteIdentity>> RegisterWithUpdateServiceAsync(InstallRequest request, CancellationToken cancellationToken)
    {
        if (_licenseBypass.IsEnabled)
        {
            LoggerExtensions.LogWarning(_logger, "Installing without version-control registration: licensing is bypassed for this Development process.");
            return Result.Success(new SiteIdentity(
                new Dictionary<string, string>(StringComparer.Ordinal), Lease: null));
        }

        // Without a host, no registration is attempted and the install fails with the
        // install.no_host code.
        if (string.IsNullOrWhiteSpace(request.SiteHost))
        {
            return Result.Failure<SiteIdentity>(new Error("install.no_host",
                "دامنه سایت قابل تشخیص نیست. نصب متوقف شد."));
        }

        string? code = request.EffectiveLicenseCode;
        Result<SiteRegistration> registration = await _updateClient.RegisterAsync(request.SiteHost, request.SiteUrl,
            _systemVersion.CurrentVersion, code, cancellationToken).ConfigureAwait(false);
        if (registration.IsFailure)
        {
            LoggerExtensions.LogError(_logger, "Installation refused: update-service registration failed ({Error}).", registration.Error.Message);
            // Failures with update.license or update.free codes show the service's message as-is;
            // any other failure gets a generic prefix. The original error code is kept either way.
            string message = registration.Error.Code.StartsWith("update.license", StringComparison.Ordinal)
                                || registration.Error.Code.StartsWith("update.free", StringComparison.Ordinal)
                ? registration.Error.Message
                : "ثبت سایت در سرویس کنترل نسخه انجام نشد و نصب متوقف شد. " + registration.Error.Message;
            return Result.Failure<SiteIdentity>(new Error(registration.Error.Code, message));
        }

        // A successful registration without a lease is still treated as a failure, so every
        // non-bypassed install ends up with a lease to store.
        if (registration.Value.Lease is null)
        {
            return Result.Failure<SiteIdentity>(new Error("install.no_lease", "سرویس کنترل نسخه مجوز فعال‌سازی صادر نکرد. نصب متوقف شد."));
        }

        LoggerExtensions.LogInformation(_logger, "Installation registered with the version-control service (site id {SiteId}, {Edition} plan via {Source}).",
            registration.Value.SiteId, registration.Value.Edition ?? "unknown",
            registration.Value.LicenseSource ?? "unknown");

        // These keys are merged into configuration by WriteConfigurationAsync; the domain is
        // stored in the form produced by SiteBinding.NormalizeHost.
        Dictionary<string, string> identity = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Zenvavel:Updates:SiteId"] = registration.Value.SiteId.ToString(),
            ["Zenvavel:Updates:SiteKey"] = registration.Value.SiteKey,
            ["Zenvavel:Updates:SiteDomain"] = SiteBinding.NormalizeHost(request.SiteHost),
            ["Zenvavel:Updates:SigningPublicKey"] = registration.Value.SigningPublicKeyPem
        };
        return Result.Success(new SiteIdentity(identity, registration.Value.Lease));
    }

    private async Task WriteConfigurationAsync(InstallRequest request, string connectionString, string? schema, IReadOnlyDictionary<string, string> updateIdentity, CancellationToken cancellationToken)
    {
        // Keys are compared ordinally. AutoMigrate is always written as "true", and the cache
        // provider is stored as its enum name.
        Dictionary<string, string> values = new(StringComparer.Ordinal)
        {
            ["ConnectionStrings:zenvavel"] = connectionString,
            ["Zenvavel:Database:AutoMigrate"] = "true",
            ["Zenvavel:DefaultCulture"] = request.Culture,
            ["Zenvavel:Cache:Provider"] = request.CacheProvider.ToString()
        };
        // The schema key is written only when a schema was supplied.
        if (schema is not null)
        {
            values["Zenvavel:Database:Schema"] = schema;
        }

        // Redis settings are written only when Redis is the chosen provider.
        if (request.CacheProvider == CacheProvider.Redis)
        {
            values["Zenvavel:Cache:Redis:Configuration"] = request.RedisConfiguration!;
            values["Zenvavel:Cache:Redis:InstanceName"] = string.IsNullOrWhiteSpace(request.RedisInstanceName)
                ? null!
                : request.RedisInstanceName;
        }

        // Mongo settings are written only when the request enables Mongo.
        if (request.MongoEnabled)
        {
            values["Zenvavel:Mongo:Enabled"] = "true";
            values["Zenvavel:Mongo:ConnectionString"] = request.MongoConnectionString!;
            values["Zenvavel:Mongo:Database"] = request.MongoDatabase!;
        }

        // Identity entries are applied last, so they overwrite any earlier key with the same name.
        foreach ((string key, string value) in updateIdentity)
        {
            values[key] = value;
        }

        // All values go to the store in a single SetAsync call.
        await _configStore.SetAsync(values, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sorts errors into three fields by checking the code in a fixed order: a "Password" prefix
    /// first, then "UserName", then "Email" anywhere in the code. Unmatched codes fall under
    /// AdminPassword. So DuplicateEmail lands on AdminEmail, InvalidUserName on AdminUserName, and
    /// an unrecognized code on AdminPassword.
    /// </summary>
    private static IReadOnlyDictionary<string, string[]> MapAdminErrors(IdentityResult result)
    {
        List<string> passwordErrors = new();
        List<string> userNameErrors = new();
        List<string> emailErrors = new();
        foreach (IdentityError error in result.Errors)
        {
            if (error.Code.StartsWith("Password", StringComparison.Ordinal))
            {
                passwordErrors.Add(Localize(error));
            }
            else if (error.Code.Contains("UserName", StringComparison.Ordinal))
            {
                userNameErrors.Add(Localize(error));
            }
            else if (error.Code.Contains("Email", StringComparison.Ordinal))
            {
                emailErrors.Add(Localize(error));
            }
            else
            {
                passwordErrors.Add(Localize(error));
            }
        }

        // A field key is added only when it has at least one message, so an empty result yields an
        // empty map.
        Dictionary<string, string[]> map = new(StringComparer.Ordinal);
        if (passwordErrors.Count > 0) map["AdminPassword"] = passwordErrors.ToArray();
        if (userNameErrors.Count > 0) map["AdminUserName"] = userNameErrors.ToArray();
        if (emailErrors.Count > 0) map["AdminEmail"] = emailErrors.ToArray();
        return map;
    }

    /// <summary>
    /// Known Identity codes get fixed localized messages; any other code falls back to Identity's
    /// own Description.
    /// </summary>
    private static string Localize(IdentityError error) => error.Code switch
    {
        "PasswordTooShort" => "رمز عبور باید حداقل ۸ نویسه باشد.",
        "PasswordRequiresDigit" => "رمز عبور باید حداقل یک عدد داشته باشد.",
        "PasswordRequiresLower" => "رمز عبور باید حداقل یک حرف کوچک انگلیسی داشته باشد.",
        "PasswordRequiresUpper" => "رمز عبور باید حداقل یک حرف بزرگ انگلیسی داشته باشد.",
        "PasswordRequiresNonAlphanumeric" => "رمز عبور باید حداقل یک نویسه ویژه داشته باشد.",
        "DuplicateUserName" => "این نام کاربری قبلاً استفاده شده است.",
        "DuplicateEmail" => "این ایمیل قبلاً استفاده شده است.",
        "InvalidUserName" => "نام کاربری نامعتبر است.",
        "InvalidEmail" => "ایمیل نامعتبر است.",
        _ => error.Description
    };

    /// <summary>
    /// Flattens errors into "Code: Description" pairs joined by "; " for log output only.
    /// </summary>
    private static string Describe(IdentityResult result) =>
        string.Join("; ", result.Errors.Select(error => $"{error.Code}: {error.Description}"));

    /// <summary>هویتِ نصب‌یافته: پیکربندی که باید نوشته شود و مجوز فعال‌سازی رسمی.</summary>
    private sealed record SiteIdentity(IReadOnlyDictionary<string, string> Configuration, SignedLease? Lease);
}
