/*
 * Admin page for the SEO settings: GET loads the stored settings and lists the optional sitemap
 * sources as checkboxes, and POST turns the checked keys into a comma-separated list of disabled
 * sources, saves it, logs the change and evicts the cache tags that sitemap responses carry.
 * Sources() filters out platform source keys and deduplicates providers. Both the list that is
 * shown and the list that is stored are built from it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Seo.Models;

namespace Zenvavel.Platform.Features.Seo.Controllers;

[Area("Admin")]
[Route("admin/seo")]
[RequirePermission("content.seo.manage")]
[Guide("admin.seo.settings")]
public sealed class SeoSettingsController(
    ISettingsService settings,
    IActivityLogger activityLogger,
    ICacheTagInvalidator cacheInvalidator,
    IEnumerable<ISitemapProvider> sitemapProviders) : Controller
{
	/// <summary>
	/// These source keys are never listed as optional here, and because the disabled list is
	/// rebuilt only from other sources, this controller never writes them.
	/// </summary>
	private static readonly HashSet<string> PlatformSourceKeys = new(["site", "pages", "posts", "post-archives", "authors", "taxonomies"], StringComparer.OrdinalIgnoreCase);

	[HttpGet("")]
	public async Task<IActionResult> Index(CancellationToken cancellationToken)
	{
		var model = await settings.GetAsync<SeoSettings>(cancellationToken).ConfigureAwait(false);
		PopulateSources(model);
		return View(model);
    }

    [HttpPost("")]
	public async Task<IActionResult> Index(SeoSettings input, string[]? enabledSitemapSources, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(input);
		// Rebuilt from the checkboxes before validation, so a form shown again after errors
		// reflects what was just submitted.
		input.DisabledSitemapSources = BuildDisabledSources(enabledSitemapSources);

		if (!ModelState.IsValid) { PopulateSources(input); return View(input); }

		var result = await settings.SaveAsync(input, cancellationToken).ConfigureAwait(false);
		if (result.IsFailure)
		{
			ModelState.AddModelError(string.Empty, result.Error.Message);
			PopulateSources(input);
			return View(input);
		}

		await activityLogger.LogAsync("seo.settings_updated", "Settings",
			SeoSettings.SettingsKey);
		// Evicts tags that SitemapController attaches to its responses, so the next sitemap
		// request reflects the saved settings.
		await cacheInvalidator.EvictAsync(["seo:settings", "seo:sitemap", "site:metadata", "posts:all"], cancellationToken);
		TempData["Success"] = "تنظیمات سئو ذخیره شد.";
		// Redirecting after a successful post keeps a page refresh from submitting again.
		return RedirectToAction(nameof(Index));
	}

	/// <summary>
	/// Returns null when there are no optional sources or every one is checked, and otherwise the
	/// unchecked keys sorted ordinally. For example, sources events and shop with only Shop checked
	/// give "events". Submitted keys that match no source are ignored.
	/// </summary>
	private string? BuildDisabledSources(string[]? enabled)
	{
		var available = Sources().Select(provider => provider.Key).ToList();
		if (available.Count == 0) return null;
		var kept = new HashSet<string>(enabled ?? [], StringComparer.OrdinalIgnoreCase);
		var disabled = available
			.Where(key => !kept.Contains(key))
			.OrderBy(key => key, StringComparer.Ordinal)
			.ToList();
		return disabled.Count == 0 ? null : string.Join(',', disabled);
	}

	private void PopulateSources(SeoSettings model)
	{
		// Splits the stored list, trims entries, drops empty ones and matches keys
		// case-insensitively.
		var disabled = new HashSet<string>((model.DisabledSitemapSources ?? string.Empty)
			.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
		ViewData["SitemapSources"] = Sources().Select(provider =>
		{
			// A provider that doesn't implement ISitemapSourceInfo shows its key as its name, has
			// no description, and can be disabled.
			var metadata = provider as ISitemapSourceInfo;
			return new SitemapSourceOption(
				provider.Key,
				string.IsNullOrEmpty(metadata?.DisplayName) ? provider.Key : metadata!.DisplayName!,
				metadata?.Description,
				!disabled.Contains(provider.Key),
				metadata?.CanDisable ?? true);
		}).ToList();
	}

	/// <summary>
	/// When keys repeat (compared case-insensitively), the last registered provider wins, and the
	/// result is sorted ordinally by key.
	/// </summary>
	private IEnumerable<ISitemapProvider> Sources() =>
		sitemapProviders.Where(provider => !PlatformSourceKeys.Contains(provider.Key))
			.GroupBy(provider => provider.Key, StringComparer.OrdinalIgnoreCase)
			.Select(group => group.Last()).OrderBy(provider => provider.Key, StringComparer.Ordinal);
}
