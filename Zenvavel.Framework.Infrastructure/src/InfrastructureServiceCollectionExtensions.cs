using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Builder;
using Zenvavel.Framework.Core.Configuration;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Events;
using Zenvavel.Framework.Core.Extensibility;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Guides;
using Zenvavel.Framework.Core.Editor;
using Zenvavel.Framework.Core.Features;
using Zenvavel.Framework.Core.Forms;
using Zenvavel.Framework.Core.Imaging;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Media;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Core.Providers;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Core.Security.ContentSecurity;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Storage;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Core.Validation;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Infrastructure.Auditing;
using Zenvavel.Framework.Infrastructure.Builder;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Framework.Infrastructure.Backups.Database;
using Zenvavel.Framework.Infrastructure.Backups.Sources;
using Zenvavel.Framework.Infrastructure.Backups.Storage;
using Zenvavel.Framework.Infrastructure.Configuration;
using Zenvavel.Framework.Infrastructure.Editor;
using Zenvavel.Framework.Infrastructure.Extensibility;
using Zenvavel.Framework.Infrastructure.Events;
using Zenvavel.Framework.Infrastructure.Features;
using Zenvavel.Framework.Infrastructure.Forms;
using Zenvavel.Framework.Infrastructure.Imaging;
using Zenvavel.Framework.Infrastructure.Jobs;
using Zenvavel.Framework.Infrastructure.Jobs.Hangfire;
using Zenvavel.Framework.Infrastructure.Media;
using Zenvavel.Framework.Infrastructure.Messaging;
using Zenvavel.Framework.Infrastructure.Portability;
using Zenvavel.Framework.Infrastructure.Providers;
using Zenvavel.Framework.Infrastructure.Security;
using Zenvavel.Framework.Infrastructure.Settings;
using Zenvavel.Framework.Infrastructure.Storage;
using Zenvavel.Framework.Infrastructure.Tenancy;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Infrastructure.Data.Interceptors;
using Zenvavel.Framework.Infrastructure.Guides;
using Zenvavel.Framework.Infrastructure.Sms;
using Zenvavel.Framework.Infrastructure.Sms.Providers;
using Zenvavel.Framework.Infrastructure.Time;
using Zenvavel.Framework.Infrastructure.Updates;
using Zenvavel.Framework.Infrastructure.Validation;
using Zenvavel.Framework.Infrastructure.Widgets;
using Zenvavel.Framework.Infrastructure.Workflows;

namespace Zenvavel.Framework.Infrastructure;

/// <summary>
/// DI registration for the infrastructure layer. Call
/// <c>services.AddZenvavelInfrastructure()</c> from the Web host.
/// </summary>
public static class InfrastructureServiceCollectionExtensions
{
    /// <param name="configuration">
    /// Application configuration. When it carries a Redis connection under
    /// <c>Zenvavel:Cache:Redis:Configuration</c> (and
    /// <c>Zenvavel:Cache:Provider</c> is <c>Redis</c>) the hybrid cache gains
    /// a distributed tier and tag invalidation fans out across instances.
    /// </param>
    public static IServiceCollection AddZenvavelInfrastructure(
        this IServiceCollection services,
        IConfiguration? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // ------------------------------------------------------- core seams
        // Time — tests swap this for a fixed clock.
        services.TryAddSingleton<IClock, SystemClock>();
        // Rich-content HTML cleaning for page, post and form bodies.
        services.TryAddSingleton<Zenvavel.Framework.Core.Common.RichContentSanitizer>();

        // Feature flags — always-on by default.
        services.TryAddSingleton<IFeatureManager, AlwaysOnFeatureManager>();

        // Widgets + editor renderers
        services.TryAddSingleton<IWidgetRegistry, WidgetRegistry>();
        services.TryAddSingleton<IWidgetCategoryRegistry, WidgetCategoryRegistry>();
        services.TryAddSingleton<IEditorProfileRegistry, EditorProfileRegistry>();

        // Builder surface registry — scoped.
        services.TryAddScoped<IBuilderSurfaceRegistry, BuilderSurfaceRegistry>();

        // Permission catalog + secrets.
        services.TryAddSingleton<IPermissionCatalog, PermissionCatalog>();
        services.TryAddSingleton<ISecretProvider, ConfigurationSecretProvider>();
        services.TryAddSingleton<IValueFormatRegistry, ValueFormatRegistry>();

        // Storefront form provisioning.
        services.TryAddSingleton<IProvisionedFormRegistry, ProvisionedFormRegistry>();

        // Cross-site export/import. Scoped — each pipeline call is one
        // DbContext's worth of work.
        services.TryAddSingleton<IPortableResourceRegistry, PortableResourceRegistry>();
        services.TryAddScoped<IPortabilityService, PortabilityService>();

        // Built-in validation formats. Kept as a provider so the DI wiring
        // shows as a stock default.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValueFormatProvider, BuiltInValueFormatProvider>());

        // Registration-source + external-login registries, plus the CSP
        // allow-list inputs: media sources and per-form action origins.
        services.TryAddSingleton<IRegistrationSourceCatalog, RegistrationSourceCatalog>();
        services.TryAddSingleton<IExternalLoginProviderCatalog, ExternalLoginProviderCatalog>();
        services.TryAddSingleton<IMediaSourceCatalog, MediaSourceCatalog>();
        services.TryAddSingleton<IFormActionOriginCatalog, FormActionOriginCatalog>();
        // TryAddEnumerable skips only an identical implementation type. Repeated calls do not
        // duplicate the built-in provider, and other providers still accumulate.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IRegistrationSourceProvider, BuiltInRegistrationSourceProvider>());

        // Registration-confirmation channels.
        services.TryAddSingleton<IRegistrationConfirmationChannelCatalog, RegistrationConfirmationChannelCatalog>();

        // Generic "resolve the active one" registry for pluggable parts.
        services.TryAddSingleton(typeof(IProviderRegistry<>), typeof(ProviderRegistry<>));

        // Admin config persister: the one seam that can write a configuration
        // value to disk.
        services.TryAddSingleton<IWritableConfigStore, JsonConfigWriter>();

        // -------------------------------------------------- cache
        AddZenvavelCache(services, configuration);

        // ---------------------------------- events / domain events
        // Scoped so it shares the request-scoped DbContext. The same instance
        // is exposed under both seams:
        //   IEventPublisher          — handler-facing PublishAsync + deferral
        //   IDomainEventDispatcher   — what SaveChanges drains aggregates into
        services.TryAddScoped<EventPublisher>();
        // Each seam is a factory that forwards to the one scoped EventPublisher. Events deferred
        // through IEventPublisher are therefore drained by the same object that SaveChanges uses.
        // Mapping either interface straight to the class would give each its own instance and its
        // own state.
        services.TryAddScoped<IEventPublisher>(provider => provider.GetRequiredService<EventPublisher>());
        services.TryAddScoped<IDomainEventDispatcher>(provider => provider.GetRequiredService<EventPublisher>());

        // ---------------------------------------- hooks
        services.TryAddScoped<IFilterPipeline, FilterPipeline>();

        // EF Core interceptors. Scoped: each produces state for exactly one
        // SaveChanges pass, so a shared instance would leak values across
        // requests.
        services.TryAddScoped<AuditableEntityInterceptor>();
        services.TryAddScoped<SoftDeleteInterceptor>();
        services.TryAddScoped<DomainEventDispatchInterceptor>();
        services.TryAddScoped<EntityAuditInterceptor>();
        // Called here as well as being public. Every registration inside is a TryAdd, so a host
        // that also calls it directly gets no duplicates.
        AddZenvavelSiteDataScope(services);

        // Extensibility slot registry + catalog.
        services.TryAddSingleton<ISlotRegistry, SlotRegistry>();
        services.TryAddSingleton<ISlotCatalog, SlotCatalog>();

        // Discovered hooks from the core framework assembly and this one.
        services.AddZenvavelHooks(typeof(IEvent).Assembly);
        // Scans two assemblies: the core one, found through IEvent, and this one. Hooks defined
        // anywhere else are not found by these calls.
        services.AddZenvavelHooks(typeof(InfrastructureServiceCollectionExtensions).Assembly);

        // ---------------------------------------- workflows
        services.AddZenvavelWorkflows(configuration);

        // ---------------------------------------- audit
        services.TryAddSingleton<AuditPlanCache>();
        // Scoped: binds the one in-flight SaveChanges pass.
        services.TryAddScoped<AuditContext>();
        // Forwards to the scoped AuditContext for the same reason. Audit code that takes the
        // interface and code that takes the class must see one instance per scope.
        services.TryAddScoped<IAuditContext>(provider => provider.GetRequiredService<AuditContext>());

        // ---------------------------------- settings / notifications / messaging
        services.TryAddScoped<ISettingsService, NullSettingsService>();

        // Delivery seams: both log when no real provider is registered, so
        // a null sender never loses a message silently.
        services.TryAddSingleton<IEmailSender, LoggingEmailSender>();
        services.TryAddSingleton<ISmsSender, LoggingSmsSender>();
        services.TryAddSingleton<INotificationService, NullNotificationService>();

        // --------------------------------------------- file storage
        services.TryAddSingleton<IFileStorage, FileSystemFileStorage>();

        // --------------------------------------------- SMS
        AddSmsInfrastructure(services);

        // Options -> resolver -> storage providers -> file store.
        var storageOptions = services.AddOptions<FileSystemStorageOptions>();
        if (configuration is not null)
        {
            storageOptions.Bind(configuration.GetSection(FileSystemStorageOptions.SectionName));
        }

        services.TryAddSingleton<IStorageRootResolver, InstallationStorageRootResolver>();
        // These use AddSingleton, not TryAdd, so all three always accumulate in this order and
        // IEnumerable<IStorageProvider> yields every one. Resolving a single IStorageProvider
        // returns the last one added. A second call to this method adds a second copy of each.
        services.AddSingleton<IStorageProvider, LocalFileStorageProvider>();
        services.AddSingleton<IStorageProvider, S3FileStorageProvider>();
        services.AddSingleton<IStorageProvider, FtpFileStorageProvider>();
        services.TryAddSingleton<IStorageProviderCatalog, StorageProviderCatalog>();
        // Scoped store on top of singleton providers and the root resolver. It is resolvable only
        // inside a scope, not from the root provider.
        services.TryAddScoped<IFileStore, FileStore>();

        // --------------------------------------------- imaging
        services.TryAddSingleton<IImageProcessor, ImageSharpProcessor>();

        // ---------------------- media toolchain
        if (configuration is not null)
        {
            // Binds only when configuration is supplied. With none, or with the section absent,
            // the options keep their type defaults.
            services.Configure<MediaToolchainOptions>(configuration.GetSection("Zenvavel:Media:Toolchain"));
        }

        // Safe after Configure: AddOptions only makes IOptions<MediaToolchainOptions> resolvable
        // and does not reset the bound values.
        services.AddOptions<MediaToolchainOptions>();
        services.TryAddSingleton<IMediaToolchain, MediaToolchain>();
        services.TryAddSingleton<IMediaToolchainDiagnostics, MediaToolchainDiagnostics>();

        // --------------------------------------------- chunked uploads
        services.TryAddScoped<IChunkedUploadStore, FileSystemChunkedUploadStore>();
        services.TryAddSingleton<IChunkedUploadPolicyRegistry, ChunkedUploadPolicyRegistry>();

        // Consumer-declared public (CDN-eligible) containers.
        services.TryAddSingleton<IPublicFileContainerRegistry, PublicFileContainerRegistry>();

        // Stale-upload janitor: scoped so it resolves the one DbContext; its
        // recurring schedule rides the IRecurringJobProvider seam below.
        services.TryAddScoped<ChunkedUploadPurgeJob>();

        // Adds the storage jobs to the recurring-job set once. Other IRecurringJobProvider
        // registrations are kept alongside it.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IRecurringJobProvider, StorageRecurringJobs>());

        // -------------------------------- backups
        // The platform source/storage providers resolve through the registries.
        if (configuration is not null)
        {
            // As with the media toolchain, a null configuration leaves BackupOptions at its
            // defaults.
            services.Configure<BackupOptions>(configuration.GetSection("Zenvavel:Backups"));
        }

        services.AddOptions<BackupOptions>();
        services.TryAddSingleton<IBackupSourceRegistry, BackupSourceRegistry>();
        services.TryAddSingleton<IBackupStorageRegistry, BackupStorageRegistry>();
        // Concrete-only registrations, resolvable by their own type only, not through any backup
        // interface.
        services.TryAddSingleton<LocalBackupStore>();
        services.TryAddSingleton<SqlServerSchemaReader>();
        services.TryAddSingleton<SqlServerDatabaseDumper>();
        services.TryAddSingleton<SqlServerDatabaseRestorer>();
        services.TryAddSingleton<DatabaseBackupSource>();
        services.TryAddSingleton<MediaBackupSource>();
        services.TryAddSingleton<ExtensionsBackupSource>();
        services.TryAddSingleton<ConfigurationBackupSource>();
        services.TryAddSingleton<ApplicationBackupSource>();
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IBackupSourceProvider, PlatformBackupSourceProvider>());
        services.TryAddSingleton<FtpBackupStorageProvider>();
        services.TryAddSingleton<SftpBackupStorageProvider>();
        services.TryAddSingleton<S3BackupStorageProvider>();
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IBackupStorageProviderRegistrar, PlatformBackupStorageRegistrar>());

        // ------------------------------------- background jobs
        services.AddZenvavelJobs(configuration);
        services.TryAddSingleton<BackgroundJobQueue>();
        services.TryAddSingleton<IBackgroundJobScheduler, InProcessBackgroundJobScheduler>();
        // The background executor: drains the queue.
        services.AddHostedService<BackgroundJobWorker>();

        // -------------------------------------- update plane
        if (configuration is not null)
        {
            // Unlike media and backups, there is no AddOptions call here. Without configuration,
            // UpdateOptions gets no binding from this method.
            services.Configure<UpdateOptions>(configuration.GetSection("Zenvavel:Updates"));
        }

        // Host version + server fingerprint.
        services.TryAddSingleton<ISystemVersionProvider, SystemVersionProvider>();
        services.TryAddSingleton<IServerFingerprintProvider, ServerFingerprintProvider>();
        services.TryAddSingleton<IUpdateTrustAnchor, UpdateTrustAnchor>();
        services.TryAddSingleton<IDomainProofChallengeStore, DomainProofChallengeStore>();
        // Request signing + package verification.
        services.TryAddSingleton<SiteRequestSigner>();
        services.TryAddSingleton<IUpdatePackageVerifier, UpdatePackageVerifier>();
        services.TryAddSingleton<IUpdateServiceEndpoint, UpdateServiceEndpoint>();
        // Registered as an instance, so a TimeProvider the host added earlier wins. This is
        // separate from IClock, so swapping one does not swap the other.
        services.TryAddSingleton<TimeProvider>(TimeProvider.System);
        services.AddHttpClient<IUpdateServiceClient, UpdateServiceClient>(client =>
            {
                // A generous ceiling bounds the occasional large transfer.
                client.Timeout = TimeSpan.FromMinutes(30);
            })
            .ConfigurePrimaryHttpMessageHandler(
                () => new HttpClientHandler { AllowAutoRedirect = false });

        // ------------------ extension repository client
        services.AddHttpClient<IExtensionRepositoryClient, ExtensionRepositoryClient>(client =>
            {
                client.Timeout = TimeSpan.FromMinutes(30);
            })
            .ConfigurePrimaryHttpMessageHandler(
                () => new HttpClientHandler { AllowAutoRedirect = false });

        // In-app guides.
        services.TryAddSingleton<IGuideTopicCatalog, GuideTopicCatalog>();
        services.TryAddSingleton<GuideOutageTracker>();
        // This uses AddScoped, not TryAdd, so it is always added. Any IGuideLibrary registered
        // earlier loses when a single instance is resolved, because the last registration wins.
        services.AddScoped<IGuideLibrary, GuideLibrary>();
        services.AddHttpClient<IGuideServiceClient, GuideServiceClient>(client =>
            {
                client.Timeout = TimeSpan.FromMinutes(10);
            })
            .ConfigurePrimaryHttpMessageHandler(
                () => new HttpClientHandler { AllowAutoRedirect = false });

        // Site-local entitlement enforcement.
        services.TryAddSingleton<ISiteLicenseBypass, SiteLicenseBypass>();
        services.TryAddSingleton<ISiteClockGuard, SiteClockGuard>();
        services.TryAddSingleton<ISiteLeaseStore, SiteLeaseStore>();
        // The site lock-decision engine, fed by the lease store + the clock
        // guard.
        services.TryAddSingleton<ISiteLockState, SiteLockState>();
        services.TryAddSingleton<ISiteEntitlements, SiteEntitlements>();
        services.TryAddSingleton<ISiteSignalVerifier, SiteSignalVerifier>();
        services.TryAddSingleton<ISiteLicenseSynchronizer, SiteLicenseSynchronizer>();
        services.TryAddSingleton<SiteLicenseActivationService>();
        services.TryAddSingleton<ISiteLicenseActivation>(sp =>
            sp.GetRequiredService<SiteLicenseActivationService>());
        // The factory hands the already-registered singleton to the host. Start and stop then run
        // on the same object that callers get as ISiteLicenseActivation.
        // AddHostedService<SiteLicenseActivationService>() would build a second, separate
        // instance.
        services.AddHostedService(sp =>
            sp.GetRequiredService<SiteLicenseActivationService>());
        services.TryAddSingleton<ISiteSightingReporter, SiteSightingReporter>();
        services.TryAddSingleton<ISiteActivationService, SiteActivationService>();
        services.TryAddSingleton<ISiteExtensionGrantStore, SiteExtensionGrantStore>();
        services.TryAddSingleton<IExtensionLicenseGate, ExtensionLicenseGate>();
        services.AddHttpClient<IExtensionLicenseClient, ExtensionLicenseClient>(client =>
            {
                // A shorter ceiling than the update and repository clients, which allow 30
                // minutes.
                client.Timeout = TimeSpan.FromMinutes(2);
            })
            .ConfigurePrimaryHttpMessageHandler(
                () => new HttpClientHandler { AllowAutoRedirect = false });

        // The raw license client is also registered under its concrete type.
        services.AddHttpClient<
                Zenvavel.Framework.Infrastructure.Updates.ExtensionLicenseClient>(client =>
            {
                // Resolving the concrete type uses a separately named client configuration from
                // the interface registration above. A timeout or handler change made to one is not
                // seen by the other, so the two must be edited together.
                client.Timeout = TimeSpan.FromMinutes(2);
            })
            .ConfigurePrimaryHttpMessageHandler(
                () => new HttpClientHandler { AllowAutoRedirect = false });

        // Transient: every resolution gets a new verifier.
        services.TryAddTransient<IExtensionRegistryVerifier, ExtensionRegistryVerifier>();

        // Hosted services start in registration order, so this one starts after the activation
        // service registered above.
        services.AddHostedService<SiteLockRefreshService>();

        return services;
    }

    /// <summary>
    /// The hybrid cache + optional Redis distributed tier.
    /// </summary>
    private static void AddZenvavelCache(IServiceCollection services, IConfiguration? configuration)
    {
        var cacheProvider = configuration?["Zenvavel:Cache:Provider"];
        var redisConnection = configuration?["Zenvavel:Cache:Redis:Configuration"];
        // The Redis tier needs both settings: a provider of "Redis" (any case) and a non-blank
        // connection string. With only the provider set, or a blank connection, the hybrid cache
        // silently runs in-process only. Tag invalidation then does not reach other instances.
        if (string.Equals(cacheProvider, "Redis", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(redisConnection))
        {
            var instanceName = configuration?["Zenvavel:Cache:Redis:InstanceName"];
            services.AddStackExchangeRedisCache(redis =>
            {
                redis.Configuration = redisConnection;
                // A null or missing instance name leaves cache keys unprefixed in Redis.
                redis.InstanceName = instanceName;
            });
        }

        // Always registered, with or without Redis. When a distributed cache is present, the
        // hybrid cache layers it under the in-memory tier.
        services.AddHybridCache();
    }

    /// <summary>
    /// SMS — provider registry, templates, platform providers and the
    /// default <see cref="NullSmsDispatcher"/>.
    /// </summary>
    private static void AddSmsInfrastructure(IServiceCollection services)
    {
        services.TryAddSingleton<ISmsProviderRegistry, SmsProviderRegistry>();
        services.TryAddSingleton<ISmsTemplateRegistry, SmsTemplateRegistry>();
        services.TryAddSingleton<SmsIrProvider>();
        services.TryAddSingleton<HttpSmsProvider>();
        // Adds the platform registrar once. It resolves SmsIrProvider and HttpSmsProvider through
        // the concrete registrations just above.
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ISmsProviderRegistrar, PlatformSmsProviderRegistrar>());
        // Null defaults. A real dispatcher or service registered before this call takes
        // precedence.
        services.TryAddSingleton<ISmsDispatcher, NullSmsDispatcher>();
        services.TryAddSingleton<ISmsService, NullSmsService>();
        // Scoped so each job run resolves its own dependencies, including the per-scope DbContext.
        services.TryAddScoped<SendSmsJob>();
        services.TryAddScoped<SendSmsBatchJob>();
        services.TryAddScoped<ISmsAudienceRegistry, SmsAudienceRegistry>();
        // Consumers must ask for this exact name. Any other name gets a default client without the
        // infinite timeout or the User-Agent.
        services.AddHttpClient("zenvavel-sms", client =>
        {
            // The client never times out by itself, so the caller's cancellation token is the only
            // bound on a send.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            // The header value must parse as a product token, or ParseAdd throws when the client
            // is created.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Zenvavel/1.0");
        });
    }

    /// <summary>
    /// Registers the site-data scope: the scoped query scope, the default
    /// no-sharing policy and the row-security mode singleton.
    /// </summary>
    public static IServiceCollection AddZenvavelSiteDataScope(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Scoped so each request carries its own site filter. A singleton would share one site's
        // scope across requests.
        services.TryAddScoped<ISiteQueryScope, SiteQueryScope>();
        // TryAdd lets a host register a sharing policy first to replace the no-sharing default.
        services.TryAddSingleton<ISiteSharingPolicy, NoSiteSharingPolicy>();
        services.TryAddSingleton<SiteRowSecurityMode>();
        return services;
    }
}
