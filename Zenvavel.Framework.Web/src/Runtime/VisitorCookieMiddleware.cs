/*
 * Gives each request a visitor id: either the cookie value, unprotected and parsed as a Guid, or a
 * new version 7 Guid written back as a protected cookie. The id goes into HttpContext.Items under
 * ItemsKey before the next middleware runs, which is where VisitorContext reads it.
 */
using System.Security.Cryptography;

using Microsoft.AspNetCore.DataProtection;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>The anonymous visitor cookie: load the id or mint one, store data-protected, so the id can be re-claimed at login without trusting the raw cookie value.</summary>
internal static class VisitorCookie
{
    public const string Name = "__Host-ph_v";

    public const string ItemsKey = "Zenvavel.VisitorId";

    /// <summary>
    /// Changing this purpose string makes every existing cookie fail to unprotect, so all visitors
    /// would get new ids.
    /// </summary>
    public const string Purpose = "Zenvavel.Runtime.Visitor.v1";

    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(365);
}

internal sealed class VisitorCookieMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IDataProtector _protector;

    public VisitorCookieMiddleware(RequestDelegate next, IDataProtectionProvider dataProtection)
    {
        _next = next;
        _protector = dataProtection.CreateProtector(VisitorCookie.Purpose);
    }

    public Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        Guid? id = Read(context);
        if (!id.HasValue)
        {
            // A new id is written only when none could be read, so a valid cookie is not reissued
            // and its expiry is not extended.
            id = Guid.CreateVersion7();
            Write(context, id.Value);
        }

        context.Items[VisitorCookie.ItemsKey] = id.Value;
        return _next(context);
    }

    private Guid? Read(HttpContext context)
    {
        if (!context.Request.Cookies.TryGetValue(VisitorCookie.Name, out var protectedValue) || string.IsNullOrEmpty(protectedValue))
            return null;

        try
        {
            return Guid.TryParse(_protector.Unprotect(protectedValue), out var parsed) ? parsed : null;
        }
        catch (CryptographicException)
        {
            // A tampered cookie, or one protected under a key that is no longer available, throws
            // here and is treated as absent, so the visitor gets a new id.
            return null;
        }
    }

    private void Write(HttpContext context, Guid visitorId)
    {
        context.Response.Cookies.Append(VisitorCookie.Name, _protector.Protect(visitorId.ToString("N")), new CookieOptions
        {
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.Lax,
            Path = "/",
            // Needed on anonymous pages before consent.
            IsEssential = true,
            Expires = DateTimeOffset.UtcNow.Add(VisitorCookie.Lifetime)
        });
    }
}
