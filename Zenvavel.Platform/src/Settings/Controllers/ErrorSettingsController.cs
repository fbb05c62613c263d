using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Settings.Models;

namespace Zenvavel.Platform.Features.Settings.Controllers;

/// <summary>Admin page for the error-document settings - the "support" link on the built-in 404/500 pages.</summary>
[Area("Admin")]
[Route("admin/settings/errors")]
[RequirePermission("admin.settings.manage")]
public sealed class ErrorSettingsController : Controller
{
	private ISettingsService settings;
	private IActivityLogger activityLogger;

	public ErrorSettingsController(ISettingsService settings, IActivityLogger activityLogger)
	{
		this.settings = settings;
		this.activityLogger = activityLogger;
	}

	/// <summary>Edit form: the current support URL.</summary>
	[HttpGet("")]
	public async Task<IActionResult> Index(CancellationToken cancellationToken)
	{
		ErrorSettings current = await this.settings.GetAsync<ErrorSettings>(cancellationToken);

		return View(current);
	}

	/// <summary>Save: validate → <see cref="ISettingsService.SaveAsync{T}"/> → audit.</summary>
	[HttpPost("")]
	public async Task<IActionResult> Index(ErrorSettings input, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(input);

		Validate(input);

		if (!ModelState.IsValid)
		{
			return View(input);
		}

		Result result = await settings.SaveAsync(input, cancellationToken);

		if (result.IsFailure)
		{
			// A save failure, whether from validation or a version conflict, is shown as a
			// form-level error and the input is redisplayed.
			ModelState.AddModelError(string.Empty, result.Error.Message);

			return View(input);
		}

		// The audit entry is written only after a successful save.
		await activityLogger.LogAsync("settings.errors_updated", "Settings", ErrorSettings.SettingsKey);

		TempData["Success"] = "تنظیمات صفحات خطا ذخیره شد.";

		return RedirectToAction(nameof(Index));
	}

	/// <summary>The support URL shows on a public page: it must be a site-internal path or an absolute http(s) URL - a javascript: or data: link there would be an XSS vector.</summary>
	private void Validate(ErrorSettings input)
	{
		// A blank or whitespace URL is stored as null, which clears the support link.
		if (string.IsNullOrWhiteSpace(input.SupportUrl))
		{
			input.SupportUrl = null;

			return;
		}

		string url = input.SupportUrl.Trim();

		// The path must start with exactly one slash. "//host" and "/\host" are rejected because
		// browsers treat them as links to another host. For example, "/contact" passes and
		// "//example.com" fails.
		bool internalPath = url.Length > 1 && url[0] == '/' && url[1] is not '/' and not '\\';
		// Absolute URLs count only with the http or https scheme. Any other absolute scheme fails
		// here and also fails the internal-path check.
		bool absoluteHttp = Uri.TryCreate(url, UriKind.Absolute, out Uri? absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps);

		if (!internalPath && !absoluteHttp)
		{
			ModelState.AddModelError(nameof(ErrorSettings.SupportUrl), "نشانی پشتیبانی باید یک مسیر داخلی (مثل /contact) یا نشانی کامل با http یا https باشد.");

			return;
		}

		// The trimmed form is what gets saved.
		input.SupportUrl = url;
	}
}
