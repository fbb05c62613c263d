/*
 * Serves the admin page for external-login settings. GET builds a view model from the stored
 * settings, the provider states and the roles that can be assigned. POST copies the posted values
 * into the loaded settings object, saves it, then refreshes the login credentials and logs which
 * schemes are enabled. BuildModelAsync is shared by GET and by both POST failure paths. On those
 * failure paths, posted values take precedence over stored ones, so the form shows again what the
 * admin typed.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Controllers;

[Area("Admin")]
[Route("admin/settings/authentication")]
[RequirePermission("identity.authentication.manage")]
[Guide("admin.settings.authentication")]
public sealed class AuthenticationSettingsController : Controller
{
    private readonly ISettingsService settings;
    private readonly IExternalLoginProviderCatalog catalog;
    private readonly IExternalLoginStateProvider states;
    private readonly ISettingsSecretProtector secretProtector;
    private readonly ExternalLoginCredentialRefresher refresher;
    private readonly RoleManager<AppRole> roleManager;
    private readonly IActivityLogger activityLogger;

    public AuthenticationSettingsController(
        ISettingsService settings,
        IExternalLoginProviderCatalog catalog,
        IExternalLoginStateProvider states,
        ISettingsSecretProtector secretProtector,
        ExternalLoginCredentialRefresher refresher,
        RoleManager<AppRole> roleManager,
        IActivityLogger activityLogger)
    {
        this.settings = settings;
        this.catalog = catalog;
        this.states = states;
        this.secretProtector = secretProtector;
        this.refresher = refresher;
        this.roleManager = roleManager;
        this.activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        SetBreadcrumb();
        var model = await BuildModelAsync();
        return View(model);
    }

    /// <summary>
    /// The order is validate, load, mutate, save, refresh and log. The refresh and the log run only
    /// after a successful save.
    /// </summary>
    [HttpPost("")]
    public async Task<IActionResult> Index(AuthenticationSettingsModel input)
    {
        ArgumentNullException.ThrowIfNull(input);
        SetBreadcrumb();
        if (!ModelState.IsValid)
        {
            var invalid = await BuildModelAsync(input);
            return View(invalid);
        }

        // The stored object is edited in place, so any settings property this action does not
        // assign keeps its saved value.
        var stored = await settings.GetAsync<ExternalAuthSettings>(HttpContext.RequestAborted);
        stored.LinkByVerifiedEmail = input.LinkByVerifiedEmail;
        stored.AllowExternalRegistration = input.AllowExternalRegistration;
        stored.ShowProfileCompletionBanner = input.ShowProfileCompletionBanner;
        stored.AllowedEmailDomains = Trim(input.AllowedEmailDomains);
        // An unknown role name, a blank name or SuperAdmin (matched in any case) is stored as null
        // rather than rejected.
        stored.NewMemberRoleName = await ResolveRoleNameAsync(input.NewMemberRoleName);

        foreach (var row in input.Providers)
        {
            // Posted rows whose scheme the catalog does not know are skipped, so a form cannot add
            // an arbitrary provider entry.
            if (catalog.Find(row.Scheme) is null)
            {
                continue;
            }

            var credentials = stored.GetOrAddProvider(row.Scheme);
            credentials.Enabled = row.Enabled;
            credentials.ClientId = Trim(row.ClientId);
            // A blank secret field means "keep the current secret". Only a non-blank value
            // replaces it, and it is trimmed and then protected before it is stored.
            if (!string.IsNullOrWhiteSpace(row.NewClientSecret))
            {
                credentials.ProtectedClientSecret = secretProtector.Protect(row.NewClientSecret.Trim());
            }
            else if (credentials.ClientId is null)
            {
                credentials.ProtectedClientSecret = null;
            }
        }

        // When the save fails, the error is shown as a model-wide message and the form is rebuilt
        // from the posted input, not from the unsaved object.
        var save = await settings.SaveAsync(stored, HttpContext.RequestAborted);
        if (save.IsFailure)
        {
            ModelState.AddModelError(string.Empty, save.Error.Message);
            var invalid = await BuildModelAsync(input);
            return View(invalid);
        }

        await refresher.RefreshAsync(HttpContext.RequestAborted);
        // The audit detail lists the enabled schemes joined by commas. For example, two enabled
        // schemes A and B give "enabled=A,B", and none gives "enabled=".
        var enabled = stored.Providers.Where(entry => entry.Enabled).Select(entry => entry.Scheme);
        await activityLogger.LogAsync("settings.updated", "Settings", ExternalAuthSettings.SettingsKey,
            "enabled=" + string.Join(",", enabled));
        TempData["Success"] = "تنظیمات ورود و ثبت‌نام ذخیره شد و بدون نیاز به ری‌استارت اعمال شد.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Pass null for a fresh page. Pass the posted model to redisplay that model's values over the
    /// stored ones.
    /// </summary>
    private async Task<AuthenticationSettingsModel> BuildModelAsync(AuthenticationSettingsModel? posted = null)
    {
        var stored = await settings.GetAsync<ExternalAuthSettings>(HttpContext.RequestAborted);
        var providerStates = await states.GetStatesAsync(HttpContext.RequestAborted);
        // SuperAdmin is left out of the role list, which matches ResolveRoleNameAsync refusing
        // that name.
        var roles = await roleManager.Roles.AsNoTracking()
            .Where(role => role.Name != "SuperAdmin")
            .OrderBy(role => role.Name)
            .Select(role => role.Name!)
            .ToListAsync(HttpContext.RequestAborted);

        // One row is built per provider state, not per stored entry. Stored entries whose scheme
        // has no state are therefore not shown.
        var providers = providerStates.Select(state =>
        {
            var storedProvider = stored.FindProvider(state.Descriptor.Scheme);
            var row = posted?.Providers.Find(existing => string.Equals(existing.Scheme, state.Descriptor.Scheme, StringComparison.Ordinal));
            return new ProviderSettingsRow
            {
                Scheme = state.Descriptor.Scheme,
                Descriptor = state.Descriptor,
                Enabled = row?.Enabled ?? state.IsEnabled,
                ClientId = row?.ClientId ?? storedProvider?.ClientId,
                HasSecret = state.IsConfigured,
                IsConfigured = state.IsConfigured,
                IsFromConfiguration = state.IsFromConfiguration,
                RedirectUri = BuildRedirectUri(state.Descriptor.CallbackPath),
            };
        }).ToList();

        return new AuthenticationSettingsModel
        {
            LinkByVerifiedEmail = posted?.LinkByVerifiedEmail ?? stored.LinkByVerifiedEmail,
            AllowExternalRegistration = posted?.AllowExternalRegistration ?? stored.AllowExternalRegistration,
            ShowProfileCompletionBanner = posted?.ShowProfileCompletionBanner ?? stored.ShowProfileCompletionBanner,
            AllowedEmailDomains = posted?.AllowedEmailDomains ?? stored.AllowedEmailDomains,
            NewMemberRoleName = posted?.NewMemberRoleName ?? stored.NewMemberRoleName,
            Providers = providers,
            AvailableRoles = roles,
        };
    }

    /// <summary>
    /// Returns the trimmed name only when it is non-blank, is not SuperAdmin and exists in the role
    /// store. Otherwise it returns null.
    /// </summary>
    private async Task<string?> ResolveRoleNameAsync(string? roleName)
    {
        var name = Trim(roleName);
        if (name is null || string.Equals(name, "SuperAdmin", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return await roleManager.RoleExistsAsync(name) ? name : null;
    }

    private string BuildRedirectUri(string callbackPath)
    {
        return $"{Request.Scheme}://{Request.Host}{Request.PathBase}{callbackPath}";
    }

    private static string? Trim(string? value)
    {
        // Blank input becomes null, so empty form fields are stored as null rather than as "". For
        // example, "  x " becomes "x".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private void SetBreadcrumb()
    {
        // The last crumb has a null link because it is the current page.
        ViewData["Zenvavel.Breadcrumb"] = new BreadcrumbItem[]
        {
            new("داشبورد", "/admin"),
            new("تنظیمات", "/admin/settings/site"),
            new("ورود و ثبت‌نام", null),
        };
    }
}
