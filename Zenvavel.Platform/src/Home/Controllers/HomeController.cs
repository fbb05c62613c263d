/*
 * Renders the localized front page and serves the site's error endpoints. Index resolves the
 * language from the route value against the culture context, using the default language for an
 * empty or unknown code. It stores that code in HttpContext.Items, switches the current culture,
 * then asks the content page renderer for the front-page view and model. If either service is
 * unregistered or the renderer returns null, the plain default view is returned. Output caching is
 * enabled only for cacheable content served to anonymous users, and the content's tags are
 * attached.
 */
using System.Security.Claims;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Errors;
using Zenvavel.Platform.Content.Services;
using Zenvavel.Platform.Features.Identity.Services;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Errors;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Zenvavel.Platform.Features.Home.Controllers;

public sealed class HomeController : Controller
{
    /// <summary>
    /// Services are fetched with GetService rather than constructor injection, so Index can fall
    /// back to the default view when optional content services are not registered.
    /// </summary>
    private readonly IServiceProvider _services;

    public HomeController(IServiceProvider services) => _services = services;

    public async Task<IActionResult> Index(
        [FromRoute] string? culture,
        CancellationToken cancellationToken)
    {
        // Without a culture context no language can be resolved, so the current culture is left
        // untouched.
        if (_services.GetService(typeof(ICultureContext)) is not ICultureContext cultureContext)
        {
            return View();
        }

        // Example: route "EN" matches a language whose Code is "en" because the comparison ignores
        // case; route "xx" with no match, or an empty route, yields DefaultLanguage.
        var language = string.IsNullOrWhiteSpace(culture)
            ? cultureContext.DefaultLanguage
            : cultureContext.Languages.FirstOrDefault(item =>
                  string.Equals(item.Code, culture, StringComparison.OrdinalIgnoreCase)) ??
              cultureContext.DefaultLanguage;
        // The resolved Code is stored, not the raw route value, so later readers in this request
        // only see a registered code.
        HttpContext.Items["zenvavel.content-culture"] = language.Code;

        // GetCultureInfo throws CultureNotFoundException for a code the runtime does not
        // recognize. Setting both cultures affects formatting and resource lookup for the rest of
        // this request's async flow.
        var culture_ = System.Globalization.CultureInfo.GetCultureInfo(language.Code);
        System.Globalization.CultureInfo.CurrentCulture = culture_;
        System.Globalization.CultureInfo.CurrentUICulture = culture_;

        if (_services.GetService(typeof(SiteContentPageRenderer)) is not SiteContentPageRenderer renderer)
        {
            return View();
        }

        // The policy's FrontPage setting chooses what to build, and the content path is the
        // language root, built from an empty relative path.
        var policy = await renderer.GetPolicyAsync(cancellationToken);
        var result = await renderer.BuildFrontPageAsync(
            policy.FrontPage,
            cultureContext.BuildContentPath(language.Code, string.Empty),
            cancellationToken);
        if (result is null)
        {
            return View();
        }

        // The cache decision is made before the view is returned, so it applies to this response.
        ConfigureOutputCache(result.Cache);
        return View(result.ViewName, result.Model);
    }

    // Catch-all error page. The status code comes from the URL; anything outside
    // 4xx/5xx is rendered as 500. A re-executed post keeps its method: the error page checks no token.
    [Route("/error/{code:int?}")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Error(
        [FromRoute] int? code,
        [FromServices] ErrorResponseWriter errors)
    {
        ArgumentNullException.ThrowIfNull(errors);

        // Example: /error/404 yields 404; /error/302, /error/700 and a bare /error all yield 500.
        var status = code is >= 400 and <= 599 ? code.Value : StatusCodes.Status500InternalServerError;
        var policy = await errors.ReadPolicyAsync(HttpContext);
        await errors.WriteAsync(HttpContext, status, null, null, policy);

        // The writer produces the response itself, and EmptyResult adds nothing more to it.
        return new EmptyResult();
    }

    // Deliberate exception probe for verifying the error page. It only throws in
    // Development; every other environment gets 404.
    [Route("/error/throw")]
    public IActionResult Throw([FromServices] IHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);

        if (!environment.IsDevelopment())
        {
            return NotFound();
        }

        throw new InvalidOperationException(
            "Deliberate diagnostic exception raised by /error/throw so the error page can be verified.");
    }

    private void ConfigureOutputCache(ContentCacheProfile? profile)
    {
        // When no output cache feature is present for this request, there is nothing to configure.
        if (HttpContext.Features.Get<Microsoft.AspNetCore.OutputCaching.IOutputCacheFeature>() is not { } feature)
        {
            return;
        }

        // A null profile, a non-cacheable profile and any authenticated user all set storage to
        // false explicitly, so a page rendered for a signed-in user is not stored.
        var allowed = profile?.IsCacheable == true && User.Identity?.IsAuthenticated != true;
        feature.Context.AllowCacheStorage = allowed;
        if (!allowed)
        {
            return;
        }

        // profile is non-null here because allowed can only be true when it was not null; the tags
        // attached to the stored entry come from the content.
        foreach (var tag in profile!.Tags)
        {
            feature.Context.Tags.Add(tag);
        }
    }
}
