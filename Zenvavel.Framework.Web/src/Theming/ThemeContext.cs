using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Identifies the site's active public theme for every service, job and view that asked for
/// an <see cref="IThemeContext"/>.
/// </summary>
/// <remarks>
/// The site selection lives behind <see cref="ThemeSettings"/>; a site with no valid choice
/// renders the head of the configured active chain.
/// </remarks>
internal sealed class ThemeContext : IThemeContext
{
    private IServiceProvider _services;
    private IThemeRegistry _registry;
    private IHttpContextAccessor _httpContextAccessor;

    private bool _resolved;
    private string _activeThemeId;
    private bool _isPreview;

    public ThemeContext(
        IServiceProvider services,
        IThemeRegistry registry,
        IHttpContextAccessor httpContextAccessor)
    {
        _services = services;
        _registry = registry;
        _httpContextAccessor = httpContextAccessor;
        // Empty until first resolved; an empty id is also the result when no site theme, preview
        // or chain head exists.
        _activeThemeId = string.Empty;
    }

    public string ActiveThemeName
    {
        get { EnsureResolved(); return _activeThemeId; }
    }

    /// <summary>
    /// Reading this triggers resolution through ActiveThemeName.
    /// </summary>
    public ThemeDescriptor? ActiveTheme => _registry.Find(ActiveThemeName);

    public bool IsPreview
    {
        get { EnsureResolved(); return _isPreview; }
    }

    private void EnsureResolved()
    {
        if (_resolved)
        {
            return;
        }

        // Mark resolved first so a re-entrant read sees a settled instance.
        _resolved = true;

        // Site choice first, then the head of the active chain; preview is applied after and
        // overrides both.
        _activeThemeId = SiteTheme() ?? (_registry.ActiveChain.Count > 0
            ? _registry.ActiveChain[0].Id
            : string.Empty);

        // A valid preview overrides the site's choice.
        if (TryResolvePreview(out string previewId))
        {
            _activeThemeId = previewId;
            _isPreview = true;
        }
    }

    private string? SiteTheme()
    {
        // No site context, site 1, or no settings service: no per-site theme.
        if (_services.GetService<ISiteContext>() is not { SiteId: not 1 } || _services.GetService<ISettingsService>() is not { } settings)
        {
            return null;
        }

        // Blocks synchronously on the settings read, since the properties that call this are
        // synchronous.
        string themeId = settings.GetAsync<ThemeSettings>().GetAwaiter().GetResult().ActivePublicTheme;
        ThemeDescriptor? descriptor = _registry.Find(themeId);
        // A chosen theme that is unknown or not in the Loaded state is ignored, falling back to
        // the chain head.
        return descriptor is { State: ThemeState.Loaded } ? descriptor.Id : null;
    }

    // previewTheme=<id> previews a loaded theme, only for a user who may manage themes;
    // checked on every request.
    private bool TryResolvePreview(out string themeId)
    {
        themeId = string.Empty;

        HttpContext? httpContext = _httpContextAccessor.HttpContext;
        if (httpContext is null || !httpContext.Request.Query.TryGetValue("previewTheme", out Microsoft.Extensions.Primitives.StringValues value))
        {
            return false;
        }

        // With several previewTheme values, ToString joins them, which is then unlikely to match a
        // theme id.
        string candidate = value.ToString();

        // An unknown or unloaded theme falls back to the site's own choice.
        ThemeDescriptor? descriptor = _registry.Find(candidate);
        if (descriptor is null || !descriptor.IsLoaded)
        {
            return false;
        }

        // The theme is checked before the permission, so an unknown id never reaches the
        // permission checker. With no checker registered, preview is denied.
        IPermissionChecker? permissions = _services.GetService<IPermissionChecker>();
        bool allowed = permissions is not null
            && permissions.IsGrantedAsync("admin.themes.manage").GetAwaiter().GetResult();

        if (!allowed)
        {
            return false;
        }

        themeId = candidate;
        return true;
    }
}
