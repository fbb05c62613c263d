/*
 * AddPlatform registers the platform's services on the builder in two parts. When a non-blank
 * connection string is present, it registers PlatformDbContext on SQL Server with four
 * interceptors, a readiness health check, content routing and rendering services, the revision and
 * autosave stores and the retention background service. Without a connection string none of those
 * are registered. Feature registrars, hooks, the endpoint configurator, the guide topic provider,
 * the install orchestrator and site scopes are always registered. Plugins and themes are then read
 * from installed state with the same connection string and schema, and themes are added after
 * plugins so the loaded plugin IDs can be passed to them.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Autosave;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Guides;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Auditing;
using Zenvavel.Framework.Infrastructure.Autosave;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Infrastructure.Data.Interceptors;
using Zenvavel.Framework.Infrastructure.Extensibility;
using Zenvavel.Framework.Infrastructure.Revisions;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Plugins;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Framework.Web.Theming;
using Zenvavel.Platform.Composition;
using Zenvavel.Platform.Composition.Installation;
using Zenvavel.Platform.Content.Services;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Installer.Services;
using Zenvavel.Platform.Features.Plugins.Services;
using Zenvavel.Platform.Features.Themes.Services;
using Zenvavel.Platform.Revisions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform;

/// <summary>DI/endpoint entry point for the platform library (backbone plus first-party features).</summary>
public static class ZenvavelPlatformExtensions
{
    /// <summary>
    /// Registers the Zenvavel backbone: the <c>PlatformDbContext</c> with its content services, the platform
    /// features, plugins and themes. Connection string is read from <c>ConnectionStrings:zenvavel</c>.
    /// </summary>
    public static IZenvavelBuilder AddPlatform(this IZenvavelBuilder zenvavel)
    {
        // A null builder throws before anything is registered.
        ArgumentNullException.ThrowIfNull(zenvavel);

        var s = zenvavel.Services;

        var connectionString = zenvavel.Configuration.GetConnectionString("zenvavel");
        // The schema is optional; a missing key yields null, which is passed on to both
        // UseZenvavelSqlServer and the installed-state readers.
        var databaseSchema = zenvavel.Configuration["Zenvavel:Database:Schema"];
        // A whitespace-only connection string counts as absent and skips every database-backed
        // registration.
        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            // The interceptors are resolved from the scoped provider when the options are built,
            // so each must already be registered, otherwise GetRequiredService throws; both the
            // context and its options are scoped.
            s.AddDbContext<PlatformDbContext>((provider, options) =>
                // Zenvavel interceptor set (Auditable, SoftDelete, EntityAudit) followed by the framework's
                // domain-event dispatch.
                options.UseZenvavelSqlServer(connectionString, databaseSchema)
                    .AddInterceptors(provider.GetRequiredService<AuditableEntityInterceptor>(),
                        provider.GetRequiredService<SoftDeleteInterceptor>(),
                        provider.GetRequiredService<EntityAuditInterceptor>(),
                        provider.GetRequiredService<DomainEventDispatchInterceptor>()),
                ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            // The check carries the "ready" tag, so health endpoints filtering on that tag include
            // it, and it exists only when the database is configured.
            s.AddHealthChecks()
                .AddCheck<PlatformDbHealthCheck>("platform-db", tags: ["ready"]);

            // TryAddScoped keeps any earlier registration of the same service type, so a host that
            // registers its own implementation first keeps it.
            s.TryAddScoped<IContentRouteService, ContentRouteService>();
            s.TryAddScoped<IRedirectResolver, RedirectResolver>();
            s.TryAddScoped<SiteContentPageRenderer>();
            s.TryAddScoped<ContentLayoutChoiceNormalizer>();

            // Revision history.
            s.TryAddScoped<IContentRevisionStore>(provider => new ContentRevisionStore(
                provider.GetRequiredService<PlatformDbContext>(),
                provider.GetRequiredService<IClock>(),
                provider.GetRequiredService<ICurrentUser>(),
                provider.GetServices<IRevisionPinProvider>()));
            // The retention service is registered only alongside the revision store it resolves
            // per site, since both need the database.
            s.AddHostedService<RevisionRetentionHostedService>();

            // The autosave store is built by hand from the context, clock and current user, and
            // TryAddScoped again lets an earlier registration win.
            s.TryAddScoped<IContentAutosaveStore>(provider => new ContentAutosaveStore(
                provider.GetRequiredService<PlatformDbContext>(),
                provider.GetRequiredService<IClock>(),
                provider.GetRequiredService<ICurrentUser>()));
        }

        // Platform-tier features: each owns its registrations.
        foreach (var registrar in FeatureRegistrars.CreateAll())
        {
            // Each registrar receives the whole builder and runs in the order CreateAll returns,
            // whether or not a database is configured.
            registrar.Register(zenvavel);
        }

        // Hooks declared in this assembly.
        s.AddZenvavelHooks(typeof(ZenvavelPlatformExtensions).Assembly);

        // AddSingleton adds a new descriptor on every call, unlike the TryAdd calls around it.
        s.AddSingleton<IEndpointConfigurator, PlatformEndpointConfigurator>();
        // TryAddEnumerable skips this exact implementation if it is already registered but still
        // allows other topic providers.
        s.TryAddEnumerable(ServiceDescriptor.Singleton<IGuideTopicProvider, PlatformGuideTopicProvider>());

        s.AddScoped<IInstallOrchestrator, InstallOrchestrator>();

        // Site scopes for revision retention and per-site jobs; site restarts for theme activation.
        s.AddZenvavelSiteScopes();

        // Enabled plugin IDs are read directly at registration time, before the container exists,
        // even when the connection string was absent above.
        var enabledPlugins = InstalledPluginStateReader.ReadEnabledIds(connectionString, databaseSchema);
        zenvavel.AddPlugins(enabledPlugins);

        // Active themes come from the same installed state as plugins.
        var activeThemes = ActiveThemeReader.ReadAll(connectionString, databaseSchema);
        // Indexing the first entry requires ReadAll to return at least one theme, and
        // GetLoadedPluginIds is called only after AddPlugins has run.
        zenvavel.AddThemes(activeThemes[0], activeThemes, zenvavel.GetLoadedPluginIds());

        // The same builder is returned so further registration calls can be chained.
        return zenvavel;
    }
}
