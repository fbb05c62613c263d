using System.Net;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Extensibility;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Guides;
using Zenvavel.Framework.Core.Installation;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Core.Media.Player;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Core.Options;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Core.Runtime;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Surface;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Framework.Infrastructure;
using Zenvavel.Framework.Web.Admin;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Framework.Web.Assets;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Errors;
using Zenvavel.Framework.Web.Extensibility;
using Zenvavel.Framework.Web.Extensions;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Installation;
using Zenvavel.Framework.Web.Jobs;
using Zenvavel.Framework.Web.Licensing;
using Zenvavel.Framework.Web.Localization;
using Zenvavel.Framework.Web.Logging;
using Zenvavel.Framework.Web.Media.Player;
using Zenvavel.Framework.Web.Modules;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Navigation;
using Zenvavel.Framework.Web.Panels;
using Zenvavel.Framework.Web.Plugins;
using Zenvavel.Framework.Web.Realtime;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Framework.Web.Security;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Framework.Web.Theming;
using Zenvavel.Framework.Web.Typography;
using Zenvavel.Framework.Web.Ui.Editor;
using Zenvavel.Framework.Web.Widgets;
using Zenvavel.Framework.Web.Workflows;

namespace Zenvavel.Framework.Web;

/// <summary>
/// The composition root: <see cref="AddZenvavel"/> registers the framework (infrastructure, web services,
/// MVC, API, realtime) before the host adds the platform; <see cref="UseZenvavel"/> builds the request
/// pipeline and maps every registered endpoint configurator. Without the <c>zenvavel</c> connection string
/// the site runs in installer mode: every page request is sent to the installer.
/// </summary>
public static class ZenvavelWebExtensions
{
    private const string InstallerPath = "/installer";

    public static IZenvavelBuilder AddZenvavel(this WebApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        var services = builder.Services;
        var configuration = builder.Configuration;
        var environment = builder.Environment;
        var zenvavel = new ZenvavelBuilder(services, configuration, environment);

        // The libraries' wwwroot (/_content/...) as the build lists them; a published app has them in place.
        builder.WebHost.UseStaticWebAssets();

        services.Configure<ZenvavelOptions>(configuration.GetSection(ZenvavelOptions.SectionName));
        services.Configure<GuideOptions>(configuration.GetSection(GuideOptions.SectionName));
        services.Configure<MaintenanceOptions>(configuration.GetSection("Zenvavel:Maintenance"));
        services.Configure<SystemLogOptions>(configuration.GetSection(SystemLogOptions.SectionName));
        services.Configure<SurfaceOptions>(configuration.GetSection(SurfaceOptions.SectionName));
        services.Configure<TrustedProxyOptions>(configuration.GetSection("Zenvavel:TrustedProxies"));
        services.AddOptions<ForwardedHeadersOptions>().Configure<IOptions<TrustedProxyOptions>>(ConfigureForwardedHeaders);

        // The infrastructure first: the platform's registrations and the protected-service snapshot of
        // plugins and themes rest on it.
        services.AddZenvavelInfrastructure(configuration);
        services.TryAddSingleton<IInstallationState, InstallationState>();

        services.AddHttpContextAccessor();
        services.AddDataProtection();
        services.AddMemoryCache();
        services.TryAddSingleton(TimeProvider.System);

        AddMvc(services);
        AddAuthorization(services);

        // Before the platform: its registrars replace the API's availability and token policy and
        // post-configure the bearer scheme added here.
        services.AddZenvavelApi(configuration, environment);
        services.AddZenvavelRealtime(configuration, environment);
        AddRateLimiting(services);
        AddOutputCaching(services);
        services.AddZenvavelTranslationCore();

        AddWebServices(services);

        return zenvavel;
    }

    public static WebApplication UseZenvavel(this WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Client addresses and schemes from trusted proxies, before anything reads them.
        app.UseForwardedHeaders();
        // The maintenance switch answers before routing.
        app.UseZenvavelMaintenanceMode();

        app.UseExceptionHandler("/error");
        app.UseStatusCodePagesWithReExecute("/error/{0}");
        // Inside the exception handler, so a cancelled request never reaches the error page.
        app.UseMiddleware<RequestCancellationMiddleware>();

        // Licence domain proof is answered on plain HTTP too, before the HTTPS redirect and the installer.
        app.UseZenvavelDomainProof();
        if (!app.Environment.IsDevelopment())
        {
            app.UseHsts();
        }

        app.UseHttpsRedirection();
        app.UseZenvavelSecurityHeaders();

        // Moves a site's path prefix into PathBase, so static files and routing see a clean path.
        app.UseMiddleware<SiteResolutionMiddleware>();

        app.UseMiddleware<ClientAssetCacheHeadersMiddleware>();
        app.UseStaticFiles();
        app.UseThemeStaticAssets();
        UsePluginStaticAssets(app);

        app.UseZenvavelApiGate();
        UseInstallerRedirect(app);
        UseSurfacePolicy(app);
        app.UseZenvavelContentCulture();

        app.UseRouting();
        // In installer mode nothing can serve the content catch-all (it needs the database): what only it
        // matches (an unknown installer page, a missing file) ends in 404.
        if (!app.Services.GetRequiredService<IInstallationState>().IsInstalled)
        {
            app.Use(async (context, next) =>
            {
                if (context.GetEndpoint() is RouteEndpoint { Order: int.MaxValue })
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                await next(context).ConfigureAwait(false);
            });
        }

        app.UseCors();
        app.UseAuthentication();
        app.UseZenvavelAuditContext();
        // After authentication: the gate lets permitted users through.
        app.UseZenvavelSiteMaintenance();
        app.UseZenvavelVisitor();
        app.UseAuthorization();
        app.UseRateLimiter();
        app.UseOutputCache();
        UseRedirects(app);

        app.UseZenvavelApi();
        app.UseZenvavelJobsDashboard();

        // Fingerprinted static assets, when the build produced their manifest.
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, app.Environment.ApplicationName + ".staticwebassets.endpoints.json")))
        {
            app.MapStaticAssets();
        }

        app.MapControllers();
        // In registration order: the realtime hub, then the features (posts before the platform's
        // area, home and culture routes).
        foreach (var configurator in app.Services.GetServices<IEndpointConfigurator>())
        {
            configurator.MapEndpoints(app);
        }

        return app;
    }

    private static void ConfigureForwardedHeaders(ForwardedHeadersOptions forwarded, IOptions<TrustedProxyOptions> proxies)
    {
        forwarded.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
        foreach (var proxy in proxies.Value.KnownProxies)
        {
            if (IPAddress.TryParse(proxy, out var address))
            {
                forwarded.KnownProxies.Add(address);
            }
        }

        foreach (var network in proxies.Value.KnownNetworks)
        {
            if (System.Net.IPNetwork.TryParse(network, out var parsed))
            {
                forwarded.KnownIPNetworks.Add(parsed);
            }
        }
    }

    private static void AddMvc(IServiceCollection services)
    {
        services.AddControllersWithViews(options =>
            {
                options.Conventions.Add(new FeatureControllerModelConvention());
                options.ModelBinderProviders.Insert(0, new JalaliDateModelBinderProvider());
                // Posts are checked for their antiforgery token unless a controller opts out (the API's base).
                options.Filters.Add(new Microsoft.AspNetCore.Mvc.AutoValidateAntiforgeryTokenAttribute());
                // The code was written without nullable context: only explicit [Required] makes a field required.
                options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
            })
            .ConfigureApplicationPartManager(manager =>
            {
                // This assembly's controllers (guides, uploads, public files) and views.
                var assembly = typeof(ZenvavelWebExtensions).Assembly;
                if (!manager.ApplicationParts.Any(part => part is AssemblyPart assemblyPart && assemblyPart.Assembly == assembly))
                {
                    foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                    {
                        manager.ApplicationParts.Add(part);
                    }
                }
            });

        services.Configure<RazorViewEngineOptions>(options =>
        {
            // Theme paths first, then feature folders: the theme expander runs last and puts its paths in front.
            options.ViewLocationExpanders.Add(new ZenvavelViewLocationExpander());
            options.ViewLocationExpanders.Add(new ThemeViewLocationExpander());
        });
        services.Configure<RouteOptions>(options =>
            options.ConstraintMap[ContentCultureRouteConstraint.Name] = typeof(ContentCultureRouteConstraint));
    }

    private static void AddAuthorization(IServiceCollection services)
    {
        services.AddAuthorization();
        services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
        services.AddScoped<IAuthorizationHandler, PermissionAuthorizationHandler>();
    }

    /// <summary>Fixed windows per client address for the policies the features name.</summary>
    private static void AddRateLimiting(IServiceCollection services)
    {
        (string Name, int PermitsPerMinute)[] policies =
        [
            (RateLimiterPolicies.Login, 10),
            (RateLimiterPolicies.TwoFactor, 10),
            (RateLimiterPolicies.Registration, 5),
            (RateLimiterPolicies.RegistrationConfirmation, 5),
            (RateLimiterPolicies.WorkflowRun, 30),
            (RateLimiterPolicies.ApiRefresh, 20),
            (RateLimiterPolicies.MobilePairing, 10),
            (RateLimiterPolicies.FormSubmit, 10),
            (RateLimiterPolicies.FormUpload, 30),
            (RateLimiterPolicies.PostPassword, 10),
            (RateLimiterPolicies.PostComment, 5),
            (RateLimiterPolicies.PaymentStart, 10),
            (RateLimiterPolicies.PaymentCallback, 60),
            (RateLimiterPolicies.Realtime, 30),
            (RateLimiterPolicies.Installer, 30),
            (RateLimiterPolicies.Developer, 10),
            (RateLimiterPolicies.SettingsAction, 10),
            (RateLimiterPolicies.MobileScreenAction, 60),
            (RateLimiterPolicies.MobileUploadChunk, 600),
            (RateLimiterPolicies.MobileThreadSend, 30),
            (RateLimiterPolicies.MobileNotificationPoll, 60),
        ];

        services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            foreach (var (name, permits) in policies)
            {
                options.AddPolicy(name, context => RateLimitPartition.GetFixedWindowLimiter(
                    context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    _ => new FixedWindowRateLimiterOptions { Window = TimeSpan.FromMinutes(1), PermitLimit = permits, QueueLimit = 0 }));
            }
        });
    }

    /// <summary>
    /// The output-cache policies the public controllers name; the controllers themselves decide per
    /// response whether it may be stored and which tags evict it. Each varies by the request's UI
    /// culture (set from the path by the content-culture middleware) here, because the cache key is
    /// built before the controller runs: a vary the controller sets comes too late for the key.
    /// </summary>
    private static void AddOutputCaching(IServiceCollection services)
    {
        services.AddOutputCache(options =>
        {
            options.AddPolicy("ZenvavelPublicContent", policy => policy.Expire(TimeSpan.FromMinutes(10)).VaryByValue(ByCulture));
            options.AddPolicy("ZenvavelPostArchive", policy => policy.Expire(TimeSpan.FromMinutes(10)).VaryByValue(ByCulture));
            options.AddPolicy("ZenvavelFeed", policy => policy.Expire(TimeSpan.FromMinutes(15)).VaryByValue(ByCulture));
            options.AddPolicy("ZenvavelSeo", policy => policy.Expire(TimeSpan.FromHours(1)).VaryByValue(ByCulture));
        });
    }

    private static KeyValuePair<string, string> ByCulture(HttpContext context) =>
        new("culture", System.Globalization.CultureInfo.CurrentUICulture.Name);

    private static void AddWebServices(IServiceCollection services)
    {
        // Assets.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IClientAssetProvider, ManifestClientAssetProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IClientAssetProvider, VideoPlayerClientAssetProvider>());
        services.TryAddSingleton<IClientAssetRegistry, ClientAssetRegistry>();
        services.TryAddSingleton<IAssetUrlResolver, AssetUrlResolver>();
        services.TryAddScoped<IClientAssetQueue, ClientAssetQueue>();
        services.TryAddScoped<ClientAssetRenderState>();
        services.TryAddSingleton<ICacheTagInvalidator, CacheTagInvalidator>();

        // Sites, visitors and maintenance.
        services.TryAddSingleton<ISiteCatalog, DefaultSiteCatalog>();
        services.TryAddSingleton<ISiteResolver, DefaultSiteResolver>();
        services.TryAddScoped<DefaultSiteContext>();
        services.TryAddScoped<ISiteContext>(provider => provider.GetRequiredService<DefaultSiteContext>());
        services.TryAddSingleton<ISiteContextAccessor, SiteContextAccessor>();
        services.TryAddScoped<IVisitorContext, VisitorContext>();
        services.TryAddSingleton<IMaintenanceBypassRegistry, MaintenanceBypassRegistry>();
        services.TryAddSingleton<MaintenanceGate>();
        services.TryAddSingleton<MaintenancePageWriter>();
        services.TryAddSingleton<MaintenanceModeState>();
        services.TryAddSingleton<OfflineOperationCoordinator>();
        services.TryAddSingleton<UpdaterLauncher>();
        services.TryAddSingleton<IApplicationRestarter, ApplicationRestarter>();
        services.TryAddScoped<ErrorResponseWriter>();

        // Security.
        services.TryAddScoped<ICurrentUser, HttpContextCurrentUser>();
        services.TryAddScoped<ICspNonceProvider, CspNonceProvider>();
        services.TryAddSingleton<ISettingsSecretProtector, DataProtectionSettingsSecretProtector>();

        // Panels, menus and slots.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPanelProvider, BuiltInPanelProvider>());
        services.TryAddSingleton<IPanelRegistry, PanelRegistry>();
        services.TryAddSingleton<IPanelMenuRegistry, PanelMenuRegistry>();
        services.TryAddSingleton<IPanelAccessResolver, PanelAccessResolver>();
        services.TryAddScoped<IPanelMenuService, PanelMenuService>();
        services.TryAddSingleton<IAdminMenuRegistry, AdminMenuRegistry>();
        services.TryAddScoped<IMenuItemSourceRegistry, MenuItemSourceRegistry>();
        services.TryAddSingleton<INavMenuLocationRegistry, NavMenuLocationRegistry>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ISlotProvider, ZenvavelSlotProvider>());
        services.TryAddSingleton<ISitePluginGate, LoadedPluginGate>();

        // Theming, localization, SEO and typography.
        services.TryAddScoped<IThemeContext, ThemeContext>();
        services.TryAddScoped<IContentLayoutContext, ContentLayoutContext>();
        services.TryAddScoped<ISiteLayoutResolver, SiteLayoutResolver>();
        services.TryAddSingleton<ICultureContext, ConfigurationCultureContext>();
        services.TryAddScoped<ILanguageSwitcher, LanguageSwitcher>();
        services.TryAddScoped<IContentLanguageContext, ContentLanguageContext>();
        services.TryAddScoped<ISeoContext, SeoContext>();
        services.TryAddSingleton<ISeoSchemaTypeCatalog, SeoSchemaTypeCatalog>();
        services.TryAddSingleton<IFontFamilyRegistry, FontFamilyRegistry>();

        // Guides, extensions, widgets, workflows, editor and media.
        services.TryAddSingleton<GuideHtmlRenderer>();
        services.TryAddScoped<IGuideContext, GuideContext>();
        services.TryAddSingleton<ExtensionOperationJournal>();
        services.TryAddScoped<IExtensionManager, ExtensionManager>();
        services.TryAddScoped<IVideoPlayerConfigFactory, VideoPlayerConfigFactory>();
        services.TryAddSingleton<WidgetSchemaProvider>();
        services.TryAddScoped<WidgetSettingsCodec>();
        services.TryAddSingleton<WorkflowActivitySchemaProvider>();
        services.TryAddSingleton<EditorConfigFactory>();

        // The system log: the sink feeds the queue, the writer drains it into the store.
        services.TryAddSingleton<SystemLogQueue>();
        services.TryAddSingleton<SystemLogPolicy>();
        services.AddHostedService<SystemLogPolicyLoader>();
        services.AddHostedService<SystemLogWriterService>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, SystemLogLoggerProvider>());
    }

    /// <summary>Each loaded plugin's <c>wwwroot</c> under its asset namespace.</summary>
    private static void UsePluginStaticAssets(WebApplication app)
    {
        if (app.Services.GetService<IPluginCatalog>() is not { } plugins)
        {
            return;
        }

        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(ModuleStaticAssets).FullName!);
        foreach (var plugin in plugins.Plugins.Where(plugin => plugin.IsLoaded))
        {
            ModuleStaticAssets.TryMount(app, plugin.Id, plugin.Directory, logger, "Plugin '" + plugin.Id + "'");
        }
    }

    /// <summary>
    /// Until the site is installed every page request goes to the installer; its own pages, static
    /// files and health probes pass.
    /// </summary>
    private static void UseInstallerRedirect(WebApplication app)
    {
        var installation = app.Services.GetRequiredService<IInstallationState>();
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (installation.IsInstalled
                || path.StartsWithSegments(InstallerPath, StringComparison.OrdinalIgnoreCase)
                || path.StartsWithSegments("/_content", StringComparison.OrdinalIgnoreCase)
                || path.StartsWithSegments("/health", StringComparison.OrdinalIgnoreCase)
                || path.StartsWithSegments("/alive", StringComparison.OrdinalIgnoreCase)
                || path.StartsWithSegments("/error", StringComparison.OrdinalIgnoreCase)
                || Path.HasExtension(path.Value))
            {
                await next(context).ConfigureAwait(false);
                return;
            }

            context.Response.Redirect(context.Request.PathBase + InstallerPath);
        });
    }

    /// <summary>
    /// The site's surface policy: a surface it turns off answers 404. The API (with its recovery paths),
    /// files, media, health probes and error pages stay open, so a headless site can be switched back.
    /// </summary>
    private static void UseSurfacePolicy(WebApplication app)
    {
        string[] open = ["/api", "/files", "/media", "/health", "/alive", "/error"];
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (context.RequestServices.GetService<ISiteSurfacePolicyProvider>() is { } provider
                && !open.Any(prefix => path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                var policy = await provider.GetPolicyAsync(context.RequestAborted).ConfigureAwait(false);
                var panel = context.RequestServices.GetRequiredService<IPanelAccessResolver>().FindOwningPanel(path.Value ?? string.Empty) is not null;
                if (panel ? !policy.ArePanelsEnabled : !policy.IsPublicSiteEnabled)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
            }

            await next(context).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// A GET or HEAD whose path has a stored redirect is sent on; the resolver answers from its cache.
    /// </summary>
    private static void UseRedirects(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if ((HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method))
                && context.RequestServices.GetService<Content.IRedirectResolver>() is { } redirects
                && await redirects.ResolveAsync(context.Request.Path.Value ?? "/", context.RequestAborted).ConfigureAwait(false) is { } match)
            {
                var target = Content.HeaderSafeUrl.Encode(match.ToPath);
                if (match.PreserveQueryString && context.Request.QueryString.HasValue)
                {
                    target += (target.Contains('?') ? "&" : "?") + context.Request.QueryString.Value![1..];
                }

                context.Response.Redirect(target, match.IsPermanent);
                return;
            }

            await next(context).ConfigureAwait(false);
        });
    }
}
