/*
 * Stores a pointer to the active instance of each workflow kind in an HttpOnly cookie whose value
 * is encrypted with ASP.NET Core Data Protection. Write serializes a versioned RunPointer and
 * protects it with a purpose chain that ends in the kind. Read reverses this and clears the cookie
 * when the token is blank, cannot be unprotected or parsed, or names another version, another kind
 * or an empty id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Framework.Web.Workflows;

/// <summary>
/// Keeps the active workflow instance id in a protected cookie, one per workflow kind.
/// </summary>
public sealed class WorkflowRunSession
{
    private readonly IDataProtector _kindProtector;
    private readonly ILogger<WorkflowRunSession> logger;
    /// <summary>
    /// Read rejects pointers with any other version, so changing this value invalidates existing
    /// cookies.
    /// </summary>
    private const int PayloadVersion = 2;

    public WorkflowRunSession(IDataProtectionProvider provider, ILogger<WorkflowRunSession> logger)
    {
        this.logger = logger;
        _kindProtector = provider.CreateProtector("Zenvavel.Workflows.RunSession.v2").CreateProtector("Kind");
    }

    /// <summary>
    /// Derives a fixed-length name, "pw_" plus the first 12 hex characters of the SHA-256 of the
    /// kind. Each kind gets its own cookie whatever characters the kind contains.
    /// </summary>
    private static string CookieName(string kind)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(kind));
        return "pw_" + Convert.ToHexStringLower(hash)[..12];
    }

    public Guid? Read(HttpContext context, string kind)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);

        // A missing cookie simply means there is no run. Only a cookie that is present but
        // unreadable is cleared.
        if (!context.Request.Cookies.TryGetValue(CookieName(kind), out var token))
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(token))
        {
            Invalidate(context, kind);
            return null;
        }

        try
        {
            // The protector is specific to the kind, so a token issued for another kind fails to
            // unprotect here and lands in the CryptographicException handler.
            var value = ForKind(kind).Unprotect(token);
            var pointer = JsonSerializer.Deserialize<RunPointer>(value);
            if (pointer is null
                || pointer.Version != PayloadVersion
                || pointer.InstanceId == Guid.Empty
                || !string.Equals(pointer.Kind, kind, StringComparison.Ordinal))
            {
                Invalidate(context, kind);
                return null;
            }
            return pointer.InstanceId;
        }
        catch (CryptographicException)
        {
            Invalidate(context, kind);
            return null;
        }
        catch (JsonException)
        {
            Invalidate(context, kind);
            return null;
        }
        catch (FormatException)
        {
            Invalidate(context, kind);
            return null;
        }
    }

    /// <summary>
    /// Throws for an empty id, which Read would reject anyway.
    /// </summary>
    public void Write(HttpContext context, string kind, Guid instanceId, DateTimeOffset expiresOn)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentOutOfRangeException.ThrowIfEqual(instanceId, Guid.Empty);

        var value = JsonSerializer.Serialize(new RunPointer(PayloadVersion, kind, instanceId));
        // Secure follows the request scheme, so over plain HTTP the cookie is sent without it. Lax
        // SameSite still sends it on top-level GET navigations, such as the redirect after a POST.
        context.Response.Cookies.Append(CookieName(kind), ForKind(kind).Protect(value), new CookieOptions
        {
            HttpOnly = true,
            IsEssential = true,
            Secure = context.Request.IsHttps,
            SameSite = SameSiteMode.Lax,
            Expires = expiresOn,
            Path = "/",
        });
    }

    public void Clear(HttpContext context, string kind)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        // The Path must match the "/" used in Write, or the browser will not remove the cookie.
        context.Response.Cookies.Delete(CookieName(kind), new CookieOptions { Path = "/" });
    }

    /// <summary>
    /// Nests the kind as a further purpose under the run-session and "Kind" purposes.
    /// </summary>
    private IDataProtector ForKind(string kind) => _kindProtector.CreateProtector(kind);

    private void Invalidate(HttpContext context, string kind)
    {
        logger.LogDebug("A workflow run cookie for {Kind} could not be read and was cleared.", kind);
        Clear(context, kind);
    }

    private sealed record RunPointer(int Version, string Kind, Guid InstanceId);
}
