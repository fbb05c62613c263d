/*
 * Serves the admin page that edits the site's LayoutSettings: the header and footer layout parts
 * and how the front page is chosen. GET loads the stored settings, and BuildAsync wraps them in a
 * view model with picker lists. POST runs ValidateAsync, clears the fields that do not belong to
 * the chosen front-page mode, then saves, logs and evicts cache tags before redirecting back. A
 * validation or save failure re-renders the form from the submitted input with the same picker
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Platform.Features.Settings.Models;

namespace Zenvavel.Platform.Features.Settings.Controllers;

[Area("Admin")]
[Route("admin/settings/layout")]
[RequirePermission("admin.settings.manage")]
[Guide("admin.settings.layout")]
public sealed class LayoutSettingsController : Controller
{
    private readonly ISettingsService settings;
    private readonly ISiteLayoutPartCatalog layoutParts;
    private readonly IMenuItemSourceRegistry menuItemSources;
    private readonly ICultureContext cultureContext;
    private readonly IEnumerable<IFrontPageSource> frontPageSources;
    private readonly IActivityLogger activityLogger;
    private readonly ICacheTagInvalidator cacheInvalidator;
    private const string SettingsPrefix = "Settings";
    private const int PagePickerLimit = 100;

    public LayoutSettingsController(
        ISettingsService settings,
        ISiteLayoutPartCatalog layoutParts,
        IMenuItemSourceRegistry menuItemSources,
        ICultureContext cultureContext,
        IEnumerable<IFrontPageSource> frontPageSources,
        IActivityLogger activityLogger,
        ICacheTagInvalidator cacheInvalidator)
    {
        this.settings = settings;
        this.layoutParts = layoutParts;
        this.menuItemSources = menuItemSources;
        this.cultureContext = cultureContext;
        this.frontPageSources = frontPageSources;
        this.activityLogger = activityLogger;
        this.cacheInvalidator = cacheInvalidator;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var current = await settings.GetAsync<LayoutSettings>(cancellationToken);
        var model = await BuildAsync(current, cancellationToken);
        return View(model);
    }

    /// <summary>
    /// Form fields are bound under the "Settings." prefix, which matches the keys AddError writes.
    /// </summary>
    [HttpPost("")]
    public async Task<IActionResult> Index([Bind(Prefix = SettingsPrefix)] LayoutSettings input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Runs before the clearing below. Its page and source checks only fire for the matching
        // mode, so values left over from other modes are dropped afterwards rather than rejected.
        await ValidateAsync(input, cancellationToken);
        if (!ModelState.IsValid)
        {
            // Rebuilt from the submitted input rather than the stored settings, so the user's
            // choices and the field errors survive the round trip.
            var invalid = await BuildAsync(input, cancellationToken);
            return View(invalid);
        }

        // Only the active mode's field is kept. For example, in Source mode a leftover FrontPageId
        // is saved as null and the source key stays; in any other mode both are null.
        if (input.FrontPageMode != FrontPageMode.Page)
        {
            input.FrontPageId = null;
        }

        if (input.FrontPageMode != FrontPageMode.Source)
        {
            input.FrontPageSourceKey = null;
        }

        var saveResult = await settings.SaveAsync(input, cancellationToken);
        if (saveResult.IsFailure)
        {
            // The empty key shows the save failure as a form-wide error, not tied to one field.
            ModelState.AddModelError(string.Empty, saveResult.Error.Message);
            var invalid = await BuildAsync(input, cancellationToken);
            return View(invalid);
        }

        // CancellationToken.None keeps a cancelled request from cancelling the audit entry once
        // the save has already succeeded.
        await activityLogger.LogAsync("settings.layout_updated", SettingsPrefix, LayoutSettings.SettingsKey, null, CancellationToken.None);
        // Cache entries under these two tags are dropped only after a successful save; unlike the
        // log call, this uses the request token.
        await cacheInvalidator.EvictAsync(["site:metadata", "posts:all"], cancellationToken);
        TempData["Success"] = "تنظیمات قالب و لایه‌بندی ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Records one error per failed check and does not stop at the first, so the view can show
    /// several at once.
    /// </summary>
    private async Task ValidateAsync(LayoutSettings input, CancellationToken cancellationToken)
    {
        if (!await IsPartAsync(input.HeaderPartId, SiteLayoutPartKind.Header, cancellationToken))
        {
            AddError(nameof(input.HeaderPartId), "هدر انتخاب‌شده قابل استفاده نیست.");
        }

        if (!await IsPartAsync(input.FooterPartId, SiteLayoutPartKind.Footer, cancellationToken))
        {
            AddError(nameof(input.FooterPartId), "فوتر انتخاب‌شده قابل استفاده نیست.");
        }

        // A missing FrontPageId fails in Page mode too, because IsPublishedPageAsync returns false
        // for null.
        if (input.FrontPageMode == FrontPageMode.Page && !await IsPublishedPageAsync(input.FrontPageId, cancellationToken))
        {
            AddError(nameof(input.FrontPageId), "صفحهٔ مجموعه منتشرشده‌ای انتخاب نشده است.");
        }

        // A blank source key in Source mode passes this check. Key matching ignores case.
        if (input.FrontPageMode == FrontPageMode.Source &&
            !string.IsNullOrWhiteSpace(input.FrontPageSourceKey) &&
            !frontPageSources.Any(source => string.Equals(source.Key, input.FrontPageSourceKey, StringComparison.OrdinalIgnoreCase)))
        {
            AddError(nameof(input.FrontPageSourceKey), "منبع لیست انتخاب‌شده در دسترس نیست.");
        }
    }

    /// <summary>
    /// Errors are keyed with the "Settings." prefix so they line up with the fields bound under
    /// Bind(Prefix = SettingsPrefix). For example, HeaderPartId becomes "Settings.HeaderPartId".
    /// </summary>
    private void AddError(string property, string message)
        => ModelState.AddModelError(SettingsPrefix + "." + property, message);

    /// <summary>
    /// Returns true when no part is chosen, so header and footer may be left empty. A chosen id
    /// fails if the catalog has no such part or it is of the other kind, e.g. a footer id in
    /// HeaderPartId.
    /// </summary>
    private async Task<bool> IsPartAsync(Guid? partId, SiteLayoutPartKind kind, CancellationToken cancellationToken)
    {
        if (partId is not { } id)
        {
            return true;
        }

        var part = await layoutParts.FindAsync(id, cancellationToken);
        return part is not null && part.Kind == kind;
    }

    /// <summary>
    /// Unlike IsPartAsync, a null id fails here. The id is resolved through the source registered
    /// as "page", in the default language. The check fails if that source is absent, and passes
    /// only when the resolved map contains the id.
    /// </summary>
    private async Task<bool> IsPublishedPageAsync(Guid? pageId, CancellationToken cancellationToken)
    {
        if (pageId is not { } id)
        {
            return false;
        }

        var provider = menuItemSources.Find("page");
        if (provider is null)
        {
            return false;
        }

        var resolved = await provider.ResolveAsync([id], cultureContext.DefaultLanguage.Code, cancellationToken);
        return resolved.ContainsKey(id);
    }

    /// <summary>
    /// Works on whichever settings are passed in, stored or just submitted. Pages is empty when no
    /// "page" source is registered, otherwise capped at PagePickerLimit recent items; Sources lists
    /// every IFrontPageSource as key and display-name pairs.
    /// </summary>
    private async Task<LayoutSettingsViewModel> BuildAsync(LayoutSettings current, CancellationToken cancellationToken)
    {
        var pageProvider = menuItemSources.Find("page");
        var model = new LayoutSettingsViewModel
        {
            Settings = current,
            Headers = await layoutParts.ListAsync(SiteLayoutPartKind.Header, cancellationToken),
            Footers = await layoutParts.ListAsync(SiteLayoutPartKind.Footer, cancellationToken),
            Pages = pageProvider is null
                ? []
                : await pageProvider.GetRecentAsync(PagePickerLimit, cancellationToken),
            Sources = frontPageSources
                .Select(source => new FrontPageSourceOption(source.Key, source.DisplayName))
                .ToArray(),
        };

        return model;
    }
}
