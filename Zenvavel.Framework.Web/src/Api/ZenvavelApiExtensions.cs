/*
 * Wires the HTTP API. AddZenvavelApi registers token, group, signing-key and security-policy
 * services, the JWT bearer scheme, an authorization policy, a per-IP rate-limit policy and Swagger
 * generation. UseZenvavelApiGate adds middleware that, for paths under /api, checks the IP
 * allowlist, then the Swagger or API availability switch, and records the requested content
 * culture. UseZenvavelApi serves the Swagger JSON and UI under /api/docs. The gate and the
 * rate-limit policy both read the current policy from one singleton cache.
 */
using System.Security.Claims;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.IdentityModel.Tokens;
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Framework.Web.Api;

public static class ZenvavelApiExtensions
{
    public static IServiceCollection AddZenvavelApi(this IServiceCollection services, IConfiguration configuration, IWebHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);

        services.Configure<ApiJwtOptions>(configuration.GetSection("Zenvavel:Api"));
        // Also bound eagerly, because the bearer options below need issuer, audience and clock
        // skew at registration time; a missing section falls back to default values.
        var jwt = configuration.GetSection("Zenvavel:Api").Get<ApiJwtOptions>() ?? new ApiJwtOptions();

        // Loaded once, handed to the authentication scheme too.
        var signingKey = ApiSigningKey.Resolve(configuration, environment);
        services.AddSingleton(signingKey);
        services.AddSingleton<IApiTokenIssuer, JwtApiTokenIssuer>();
        services.AddSingleton<IApiGroupRegistry, ApiGroupRegistry>();
        services.AddSingleton<IApiSettingsSectionRegistry, ApiSettingsSectionRegistry>();
        services.AddSingleton<IApiSigningKeyManager, ApiSigningKeyManager>();

        services.AddSingleton<Zenvavel.Framework.Core.Mobile.IMobileScreenRegistry, Zenvavel.Framework.Web.Mobile.MobileScreenRegistry>();
        services.AddSingleton<Zenvavel.Framework.Core.Mobile.IMobileNotificationRegistry, Zenvavel.Framework.Web.Mobile.MobileNotificationRegistry>();

        services.TryAddSingleton<IApiTokenPolicy, DefaultApiTokenPolicy>();
        // Singleton shared by the gate middleware and rate limiting.
        services.AddSingleton<ApiSecurityPolicyCache>();
        // This forwarding registration makes the accessor resolve to the same cache instance
        // instead of a second one.
        services.AddSingleton<IApiSecurityPolicyAccessor>(provider => provider.GetRequiredService<ApiSecurityPolicyCache>());
        services.AddHostedService<ApiSecurityPolicyWarmup>();

        services.AddCors();
        services.AddSingleton<Microsoft.AspNetCore.Cors.Infrastructure.ICorsPolicyProvider, ApiCorsPolicyProvider>();

        // TryAdd keeps any availability service registered earlier; this fallback turns both API
        // and Swagger on in Development and off in every other environment.
        services.TryAddSingleton<IApiAvailability>(new StaticApiAvailability(environment.IsDevelopment()));

        services.AddAuthentication()
            .AddJwtBearer("Bearer", options =>
            {
                // Development never demands HTTPS metadata; in other environments the configured
                // flag decides.
                options.RequireHttpsMetadata = !environment.IsDevelopment() && jwt.RequireHttpsMetadata;
                // Claims keep their raw JWT names, so the name and role claim types below use the
                // short names and "sub" is mapped by hand after validation.
                options.MapInboundClaims = false;
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = jwt.Issuer,
                    ValidateAudience = true,
                    ValidAudience = jwt.Audience,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKeyResolver = (_, _, _, _) => signingKey.ValidationKeys,
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.FromSeconds(jwt.ClockSkewSeconds),
                    NameClaimType = "unique_name",
                    RoleClaimType = "role"
                };
                options.Events ??= new JwtBearerEvents();
                options.Events.OnTokenValidated = context =>
                {
                    NormalizeSubjectClaim(context.Principal);
                    return Task.CompletedTask;
                };
            });

        // Policy for the API controllers: bearer scheme and an authenticated user.
        services.AddAuthorizationBuilder().AddPolicy("ZenvavelApiBearer", policy =>
        {
            policy.AddAuthenticationSchemes("Bearer");
            policy.RequireAuthenticatedUser();
        });

        services.Configure<RateLimiterOptions>(options =>
        {
            options.AddPolicy("zenvavel-api", context =>
            {
                // Permits are read from the current policy each time a partition is chosen and
                // clamped to 1..100000, so a configured 0 becomes 1 and 250000 becomes 100000.
                var permits = Math.Clamp(context.RequestServices.GetRequiredService<IApiSecurityPolicyAccessor>().Current.RateLimitPermitsPerMinute, 1, 100_000);
                // The key pairs client IP with permit count, so a changed limit gets a new limiter
                // rather than one built with the old limit. Requests without a remote address
                // share the "unknown" partition, and QueueLimit 0 rejects over-limit requests at
                // once.
                return RateLimitPartition.GetFixedWindowLimiter((context.Connection.RemoteIpAddress?.ToString() ?? "unknown", permits), partition => new FixedWindowRateLimiterOptions
                {
                    Window = TimeSpan.FromMinutes(1),
                    PermitLimit = partition.Item2,
                    QueueLimit = 0
                });
            });
        });

        services.Configure<Microsoft.AspNetCore.Mvc.ApiBehaviorOptions>(options =>
        {
            // Invalid model state no longer produces the automatic 400 response, so actions must
            // check ModelState themselves.
            options.SuppressModelStateInvalidFilter = true;
        });

        services.AddEndpointsApiExplorer();
        services.AddSwaggerGen();
        // Lets the options system configure SwaggerGen through ConfigureSwaggerOptions, which gets
        // the group registry from DI.
        services.AddTransient<Microsoft.Extensions.Options.IConfigureOptions<Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions>, Swagger.ConfigureSwaggerOptions>();

        return services;
    }

    public static WebApplication UseZenvavelApiGate(this WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Client-IP allowlist, Swagger toggle and maintenance gate for everything under /api. The
        // Authorization header is left untouched here.
        app.Use(async (context, next) =>
        {
            // relativePath is what follows /api and is used below to single out the docs path;
            // requests outside /api go straight to next().
            if (context.Request.Path.StartsWithSegments("/api", out var relativePath))
            {
                // Read once, so every check below uses the same policy object.
                var security = context.RequestServices.GetRequiredService<IApiSecurityPolicyAccessor>().Current;

                // An empty allowlist means no IP restriction.
                if (security.AllowedIpAddresses.Count > 0
                    && !Zenvavel.Framework.Core.Security.IpAddressMatcher.Matches(context.Connection.RemoteIpAddress, security.AllowedIpAddresses))
                {
                    // The IP allowlist uses the direct connection address, never X-Forwarded-For.
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsJsonAsync(
                        ApiResponse<object>.Fail(new ApiError("forbidden", "دسترسی به سرویس API از این نشانی مجاز نیست.")),
                        context.RequestAborted);
                    return;
                }

                var availability = context.RequestServices.GetRequiredService<IApiAvailability>();

                // The Swagger UI (/api/docs*) has its own toggle, independent of the API one.
                if (relativePath.StartsWithSegments("/docs"))
                {
                    // A disabled Swagger gets a bare 404 with no body, and the pipeline stops
                    // here.
                    if (!await availability.IsSwaggerEnabledAsync(context.RequestAborted))
                    {
                        context.Response.StatusCode = StatusCodes.Status404NotFound;
                        return;
                    }
                }
                else
                {
                    // Registered before the availability check, so the 503 response below also
                    // carries Vary: Origin when it applies.
                    EnsureVaryByOrigin(context, security);
                    if (!await availability.IsApiEnabledAsync(context.RequestAborted)
                        // Recovery paths stay open while the site policy requires recovery.
                        && !await IsRecoveryDoorOpenAsync(context))
                    {
                        // Only reached when the API is off and the recovery check did not let the
                        // request through.
                        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                        await context.Response.WriteAsJsonAsync(
                            ApiResponse<object>.Fail(new ApiError("api_disabled", "سرویس API غیرفعال است.")),
                            context.RequestAborted);
                        return;
                    }

                    // A content culture is resolved only for requests that passed the gate.
                    ResolveApiContentCulture(context);
                }
            }

            await next();
        });

        return app;
    }

    public static WebApplication UseZenvavelApi(this WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Both the JSON and the UI live under /api/docs, the path governed by the gate's Swagger
        // toggle.
        app.UseSwagger(options => options.RouteTemplate = "api/docs/{documentName}/swagger.json");
        app.UseSwaggerUI(options =>
        {
            options.RoutePrefix = "api/docs";
            options.DocumentTitle = "Zenvavel API";
            foreach (var group in app.Services.GetRequiredService<IApiGroupRegistry>().All)
            {
                // One UI entry per registered group, pointing at that group's JSON route above.
                options.SwaggerEndpoint($"/api/docs/{group.SystemName}/swagger.json", $"{group.Title} ({group.Version})");
            }
        });

        return app;
    }

    private static void EnsureVaryByOrigin(HttpContext context, ApiSecurityPolicy security)
    {
        // Nothing is added unless CORS is on, origins are configured and the request sent an
        // Origin header.
        if (!security.CorsEnabled || security.AllowedOrigins.Count == 0 || string.IsNullOrEmpty((string?)context.Request.Headers.Origin))
        {
            return;
        }

        // OnStarting runs just before headers go out, after other components may have set Vary;
        // the static lambda receives the context as state instead of capturing it.
        context.Response.OnStarting(static state =>
        {
            var response = ((HttpContext)state).Response;
            foreach (var value in response.Headers.Vary)
            {
                // Any Vary value that mentions Origin counts, e.g. "Accept-Encoding, Origin", so
                // Origin is not added a second time.
                if (value is not null && value.Contains("Origin", StringComparison.OrdinalIgnoreCase))
                {
                    return Task.CompletedTask;
                }
            }

            response.Headers.Append(Microsoft.Net.Http.Headers.HeaderNames.Vary, "Origin");
            return Task.CompletedTask;
        }, context);
    }

    /// <summary>Whether this request targets one of the configured recovery paths while the site
    /// surface policy requires recovery. A decision the provider cannot make is a closed door,
    /// not an open one.</summary>
    private static async ValueTask<bool> IsRecoveryDoorOpenAsync(HttpContext context)
    {
        var surface = context.RequestServices.GetService<Microsoft.Extensions.Options.IOptions<Zenvavel.Framework.Web.Runtime.SurfaceOptions>>()?.Value;
        // The full request path, /api included, is compared with the recovery paths; missing
        // options or no match keeps the door closed.
        if (surface is null || !MatchesAnyPath(context.Request.Path, surface.RecoveryPaths))
        {
            return false;
        }

        var provider = context.RequestServices.GetService<Zenvavel.Framework.Core.Surface.ISiteSurfacePolicyProvider>();
        if (provider is null)
        {
            return false;
        }

        try
        {
            var policy = await provider.GetPolicyAsync(context.RequestAborted).ConfigureAwait(false);
            return policy.IsRecoveryRequired;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is rethrown rather than swallowed; only other failures map to false.
            return false;
        }
    }

    private static bool MatchesAnyPath(Microsoft.AspNetCore.Http.PathString path, System.Collections.Generic.IEnumerable<string> prefixes)
    {
        foreach (var prefix in prefixes)
        {
            if (string.IsNullOrWhiteSpace(prefix))
            {
                continue;
            }

            // A missing leading slash is added, e.g. "api/recovery" becomes "/api/recovery".
            // Matching goes by segment and ignores case, so it matches "/api/recovery/start" but
            // not "/api/recoveryx".
            var normalized = prefix.StartsWith('/') ? prefix : "/" + prefix;
            if (path.StartsWithSegments(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The token writes the subject as the standard "sub" claim; MapInboundClaims=false
    /// keeps it under its raw name, so the sub→nameidentifier mapping is done by hand, or every
    /// caller resolves a null user id.</summary>
    private static void NormalizeSubjectClaim(ClaimsPrincipal? principal)
    {
        if (principal?.Identity is not ClaimsIdentity identity)
        {
            return;
        }

        var subject = identity.FindFirst("sub")?.Value;
        if (string.IsNullOrWhiteSpace(subject))
        {
            return;
        }

        // Replace any non-matching copy already present, instead of adding a contradictory second claim.
        var nameIdType = ClaimTypes.NameIdentifier;
        // ToArray takes a copy because claims are removed inside the loop. Non-matching copies are
        // dropped until one equal to sub turns up, e.g. with copies A then S and sub S, A is
        // removed and S is kept without adding another.
        foreach (var existing in identity.FindAll(nameIdType).ToArray())
        {
            if (string.Equals(existing.Value, subject, StringComparison.Ordinal))
            {
                return;
            }

            identity.TryRemoveClaim(existing);
        }

        // Reached only when no existing copy matched the subject.
        identity.AddClaim(new Claim(nameIdType, subject));
    }

    private static void ResolveApiContentCulture(HttpContext context)
    {
        // The culture query parameter takes precedence over the header.
        var requested = context.Request.Query["culture"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(requested))
        {
            // Keeps the first language of the first Accept-Language value and drops its quality,
            // e.g. "en-GB,en;q=0.9" yields "en-GB".
            requested = context.Request.Headers.AcceptLanguage.FirstOrDefault()?.Split(',')[0].Split(';')[0].Trim();
        }

        if (string.IsNullOrWhiteSpace(requested))
        {
            return;
        }

        var cultures = context.RequestServices.GetService<Zenvavel.Framework.Core.Localization.ICultureContext>();
        if (cultures is null)
        {
            return;
        }

        // An exact code match wins; otherwise the first language with the same primary subtag is
        // taken, e.g. "en-GB" against fa-IR and en-US picks en-US.
        var primary = requested.Split('-')[0];
        var match = cultures.Languages.FirstOrDefault(language => string.Equals(language.Code, requested, StringComparison.OrdinalIgnoreCase))
            ?? cultures.Languages.FirstOrDefault(language => string.Equals(language.Code.Split('-')[0], primary, StringComparison.OrdinalIgnoreCase));

        if (match is not null)
        {
            // Later code in the same request reads the chosen code from Items; if nothing matched,
            // the key stays unset.
            context.Items["zenvavel.content-culture"] = match.Code;
        }
    }
}

/// <summary>
/// Ties a controller to an API group so Swagger documents its operations under that group.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class ZenvavelApiGroupAttribute : Attribute, Microsoft.AspNetCore.Mvc.ApiExplorer.IApiDescriptionGroupNameProvider
{
    public ZenvavelApiGroupAttribute(string groupName)
    {
        GroupName = groupName;
    }

    /// <summary>
    /// ApiExplorer reads this as the group name, and the Swagger inclusion predicate compares it
    /// with each document name.
    /// </summary>
    public string GroupName { get; }
}

public sealed class StaticApiAvailability : IApiAvailability
{
    private readonly bool _enabled;

    /// <summary>
    /// The one flag answers both the API question and the Swagger question.
    /// </summary>
    public StaticApiAvailability(bool enabled) => _enabled = enabled;

    public ValueTask<bool> IsApiEnabledAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(_enabled);

    public ValueTask<bool> IsSwaggerEnabledAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(_enabled);
}
