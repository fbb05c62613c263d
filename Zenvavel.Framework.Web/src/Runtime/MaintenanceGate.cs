using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
/// The shared "may this request through while maintenance is on" decision.
/// </summary>
/// <remarks>
/// <para>
/// The checks run cheapest first, because this sits in the pipeline of <em>every</em> request:
/// </para>
/// <list type="number">
///   <item>The <strong>platform pass-through paths</strong> from
///   <see cref="MaintenanceOptions.AlwaysAllowedPaths"/>. Unconditional: no provider is asked.</item>
///   <item><strong>Bypass links and cookies</strong>. The link's token is compared in constant
///   time; the cookie stores a <em>fingerprint</em> (<c>SHA-256(token)</c>), so a disclosed
///   cookie is only a one-way derivative.</item>
///   <item>The <strong>provider chain</strong>, sorted by order then name, first vote wins.</item>
///   <item>The <strong>policy's own</strong> path, IP, user-agent, user-name and role lists, with
///   the permission check last because it is the only one that may touch the database.</item>
/// </list>
/// <para>
/// Paths, user agents and user names compare case-insensitively.
/// </para>
/// </remarks>
public sealed class MaintenanceGate(
    IOptions<MaintenanceOptions> options,
    IMaintenanceBypassRegistry registry,
    ILogger<MaintenanceGate> logger)
{
    /// <summary>
    /// Evaluates one request. Returns <see cref="MaintenanceAccess.Hold"/> when no exemption applies.
    /// </summary>
    public async ValueTask<MaintenanceAccess> EvaluateAsync(
        HttpContext context,
        MaintenancePolicy policy,
        MaintenanceMode mode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);

        MaintenanceOptions settings = options.Value;
        PathString path = context.Request.Path;

        // 1) Platform pass-through paths — unconditional, no provider can take them away.
        if (MatchesAnyPath(path, settings.AlwaysAllowedPaths))
            return MaintenanceAccess.Allow("platform-path");

        // 2a) Bypass link — comparison only.
        if (TryConsumeBypassLink(context, policy, settings))
            return MaintenanceAccess.Allow("bypass-link");

        // 2b) Bypass cookie — the fingerprint minted for the link.
        if (HasBypassCookie(context, policy, settings))
            return MaintenanceAccess.Allow("bypass-cookie");

        // 3) The chain, first vote wins — but only when there is one to ask.
        if (!registry.IsEmpty)
        {
            // A provider's Deny comes back as a non-allowed decision and ends evaluation here, so
            // policy lists and user checks are skipped for it.
            MaintenanceAccess? vote = await AskProvidersAsync(context, mode, cancellationToken).ConfigureAwait(false);
            if (vote is { } decision)
                return decision;
        }

        // 4) The policy's own lists, then the user checks.
        if (MatchesAnyPath(path, policy.AllowedPaths))
            return MaintenanceAccess.Allow("allowed-path");

        // Runs after the provider walk, so a provider's Deny overrides an address that the policy
        // allows.
        if (IpAddressMatcher.Matches(context.Connection.RemoteIpAddress, policy.AllowedIps))
            return MaintenanceAccess.Allow("allowed-ip");

        if (MatchesUserAgent(context, policy.AllowedUserAgents))
            return MaintenanceAccess.Allow("allowed-user-agent");

        // The user checks come last because they may authenticate a Bearer token and hit the
        // permission store.
        return await EvaluateUserAsync(context, policy, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Step 4's user half: name, then role set, then the permission check (the only DB-touching
    /// one of the block, hence last). No checker or no grant resolves to a hold.
    /// </summary>
    private static async ValueTask<MaintenanceAccess> EvaluateUserAsync(
        HttpContext context,
        MaintenancePolicy policy,
        CancellationToken cancellationToken)
    {
        // This may replace context.User with the Bearer principal, which the role loop below
        // relies on.
        ClaimsPrincipal? user = await ResolveUserAsync(context).ConfigureAwait(false);
        if (user?.Identity?.IsAuthenticated != true)
            return MaintenanceAccess.Hold;

        string? name = user.Identity.Name;
        if (!string.IsNullOrEmpty(name) && Contains(policy.AllowedUserNames, name))
            return MaintenanceAccess.Allow("allowed-user");

        foreach (string role in policy.AllowedRoles)
        {
            // Roles are checked on context.User, which ResolveUserAsync has already set to any
            // Bearer principal it resolved.
            if (!string.IsNullOrWhiteSpace(role) && context.User.IsInRole(role.Trim()))
                return MaintenanceAccess.Allow("allowed-role");
        }

        if (!policy.AllowBypassPermission)
            return MaintenanceAccess.Hold;

        // Resolved per request from RequestServices, so apps without a permission checker just
        // hold here instead of failing.
        IPermissionChecker? permissions = context.RequestServices.GetService<IPermissionChecker>();
        if (permissions is null)
            return MaintenanceAccess.Hold;

        return await permissions
            .IsGrantedAsync("admin.maintenance.bypass", cancellationToken)
            .ConfigureAwait(false)
                ? MaintenanceAccess.Allow("bypass-permission")
                : MaintenanceAccess.Hold;
    }

    /// <summary>
    /// Resolves the caller when the request is still anonymous but carries a Bearer token.
    /// </summary>
    /// <remarks>
    /// Only <c>/api</c> paths, only with a Bearer header present. A resolved principal is also
    /// assigned to <c>context.User</c>.
    /// </remarks>
    private static async ValueTask<ClaimsPrincipal?> ResolveUserAsync(HttpContext context)
    {
        if (context.User.Identity?.IsAuthenticated == true)
            return context.User;

        // Outside /api, or without a Bearer header, the anonymous principal is returned unchanged,
        // so those requests never trigger an extra authentication.
        if (!context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
            return context.User;

        if (!context.Request.Headers.Authorization.ToString()
            .StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return context.User;

        try
        {
            AuthenticateResult result = await context.AuthenticateAsync("Bearer").ConfigureAwait(false);
            if (result.Succeeded && result.Principal is not null)
            {
                context.User = result.Principal;
                return result.Principal;
            }
        }
        catch (InvalidOperationException)
        {
            // "Bearer" is no registered scheme (pure cookie app) — nothing to resolve.
        }

        return context.User;
    }

    /// <summary>
    /// Walks the registered providers in order; the first one whose
    /// <see cref="IMaintenanceBypassProvider.EvaluateAsync"/> answers allow or deny ends the walk.
    /// </summary>
    private async ValueTask<MaintenanceAccess?> AskProvidersAsync(
        HttpContext context,
        MaintenanceMode mode,
        CancellationToken cancellationToken)
    {
        // The context is built once and shared by every provider; it carries the unmapped IPv4
        // address, so an IPv4-mapped IPv6 client appears in plain IPv4 form.
        MaintenanceBypassContext providerContext = new()
        {
            Path = context.Request.Path.Value ?? "/",
            Method = context.Request.Method,
            Mode = mode,
            ClientIp = context.Connection.RemoteIpAddress is { } address
                ? IpAddressMatcher.Unmap(address)
                : null,
            IsAuthenticated = context.User.Identity?.IsAuthenticated == true,
            UserName = context.User.Identity?.Name,
            Services = context.RequestServices,
        };

        foreach (IMaintenanceBypassProvider provider in registry.Providers)
        {
            MaintenanceBypassDecision decision;

            try
            {
                // Cancellation is not caught by the filter below; it propagates and aborts the
                // whole evaluation.
                decision = await provider.EvaluateAsync(providerContext, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Fail open on purpose: one broken provider must not start turning requests into
                // 503s. The failure is logged so it does not go unnoticed either.
                logger.LogError(
                    exception,
                    "Maintenance bypass provider {Provider} failed and was treated as neutral.",
                    provider.Name);

                continue;
            }

            // Any other answer moves on to the next provider — and with none left, to the
            // policy lists.
            if (decision == MaintenanceBypassDecision.Allow)
                return MaintenanceAccess.Allow("provider:" + provider.Name);

            // Any other decision value counts as neutral and falls through to the next provider.
            if (decision == MaintenanceBypassDecision.Deny)
                return new MaintenanceAccess(false, "provider:" + provider.Name);
        }

        // Null means no provider voted, letting the policy lists decide.
        return null;
    }

    private static bool TryConsumeBypassLink(
        HttpContext context,
        MaintenancePolicy policy,
        MaintenanceOptions settings)
    {
        if (string.IsNullOrEmpty(policy.BypassToken)
            || !context.Request.Query.TryGetValue(policy.BypassQueryKey, out var presented))
        {
            return false;
        }

        string presentedValue = presented.ToString();
        // An empty query value is refused before hashing, so "?key=" never matches even though the
        // link key is present.
        if (presentedValue.Length == 0 || !FixedTimeMatches(presentedValue, policy.BypassToken!))
            return false;

        // The cookie holds the token's fingerprint, not the token; HasBypassCookie recomputes the
        // same fingerprint to compare.
        context.Response.Cookies.Append(
            BypassCookieName(context, settings),
            Fingerprint(policy.BypassToken!),
            new CookieOptions
            {
                HttpOnly = true,
                IsEssential = true,
                SameSite = SameSiteMode.Lax,
                Secure = context.Request.IsHttps,
                Path = "/",
                Expires = DateTimeOffset.UtcNow.AddDays(Math.Clamp(settings.BypassCookieDays, 1, 365))
            });

        return true;
    }

    private static bool HasBypassCookie(
        HttpContext context,
        MaintenancePolicy policy,
        MaintenanceOptions settings)
    {
        // Without a configured token no cookie is honoured, so clearing the token revokes every
        // issued bypass cookie at once.
        if (string.IsNullOrEmpty(policy.BypassToken)
            || !context.Request.Cookies.TryGetValue(
                BypassCookieName(context, settings), out string? publisherCookie)
            || string.IsNullOrEmpty(publisherCookie))
        {
            return false;
        }

        return FixedTimeMatches(publisherCookie, Fingerprint(policy.BypassToken!));
    }

    private static string BypassCookieName(HttpContext context, MaintenanceOptions settings)
    {
        // With no site context registered the site counts as 1, which keeps the bare cookie name;
        // every other site gets a ".id" suffix, so passes for one site never unlock another.
        int siteId = context.RequestServices.GetService<ISiteContext>()?.SiteId ?? 1;
        return siteId == 1
            ? settings.BypassCookieName
            : settings.BypassCookieName + '.' + siteId.ToString(CultureInfo.InvariantCulture);
    }

    private static bool FixedTimeMatches(string presented, string expected)
    {
        // Both sides are hashed to 32 bytes first, so FixedTimeEquals always compares equal
        // lengths and the timing does not reveal the token's length.
        Span<byte> presentedHash = stackalloc byte[32];
        Span<byte> expectedHash = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(presented), presentedHash);
        SHA256.HashData(Encoding.UTF8.GetBytes(expected), expectedHash);
        return CryptographicOperations.FixedTimeEquals(presentedHash, expectedHash);
    }

    private static string Fingerprint(string token) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private static bool MatchesAnyPath(PathString path, IEnumerable<string> prefixes)
    {
        foreach (string prefix in prefixes)
        {
            if (string.IsNullOrWhiteSpace(prefix))
                continue;

            string normalized = prefix.Trim();
            // Prefixes are normalised to a leading slash and no trailing slash, except "/" itself;
            // "admin/" and "/admin" both become "/admin", which matches "/admin/x" but not
            // "/administrator".
            if (normalized[0] != '/')
                normalized = '/' + normalized;
            if (normalized.Length > 1)
                normalized = normalized.TrimEnd('/');

            if (path.StartsWithSegments(normalized, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool MatchesUserAgent(HttpContext context, IReadOnlyList<string> fragments)
    {
        // An empty list returns false before the header is read; a missing User-Agent never
        // matches.
        if (fragments.Count == 0)
            return false;

        string userAgent = context.Request.Headers.UserAgent.ToString();
        if (string.IsNullOrEmpty(userAgent))
            return false;

        foreach (string fragment in fragments)
        {
            if (!string.IsNullOrWhiteSpace(fragment)
                && userAgent.Contains(fragment.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> matches any of <paramref name="values"/>, trimmed and
    /// compared ordinal-insensitively.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> values, string candidate)
    {
        foreach (string value in values)
        {
            // Null list entries become null after the trim and never equal the non-empty
            // candidate.
            if (string.Equals(value?.Trim(), candidate, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
