/*
 * Admin user management, with each action gated by a permission attribute. Listing, creation,
 * editing and activation go through UserAdminService. Invalid or failed posts redisplay the form
 * with lists and two-factor facts reloaded from the service. Two-factor reset and unlock are
 * extra-guarded: the actor's session must carry an "mfa" amr claim and the actor cannot target
 * themselves. State is checked before acting, and an activity log entry is written only after
 * success. Results reach the redirected page through TempData "Success" or "Error".
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Web;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Controllers;

[Area("Admin")]
[Route("admin/users")]
[Guide("admin.users.index")]
public sealed class UsersController(
UserAdminService users,
UserManager<AppUser> userManager,
IUserTwoFactorManager twoFactor,
IActivityLogger activityLogger) : Controller
{
[HttpGet("")]
[RequirePermission("identity.users.view")]
public async Task<IActionResult> Index([FromQuery] int page = 1, [FromQuery] string? search = null, [FromQuery] string? sort = null, [FromQuery] bool sortDesc = false, [FromQuery] string? source = null)
{
// Paging, search and sort go in one PagedQuery, while the registration-source filter is passed
// separately.
var result = await users.GetUsersAsync(new PagedQuery { Page = page, Search = search, Sort = sort, SortDescending = sortDesc }, source, HttpContext.RequestAborted);
ViewData["Search"] = search;
ViewData["RegistrationSource"] = source;
ViewData["RegistrationSourceFilters"] = await users.GetRegistrationSourceFiltersAsync(source, HttpContext.RequestAborted);
return View(result);
}

[HttpGet("create")]
[RequirePermission("identity.users.manage")]
public async Task<IActionResult> Create()
{
var model = await users.BuildCreateModelAsync();
return View(model);
}

[HttpPost("create")]
[RequirePermission("identity.users.manage")]
public async Task<IActionResult> Create(UserCreateModel input)
{
ArgumentNullException.ThrowIfNull(input);
// The posted form does not supply the role list, so it is rebuilt from a fresh create model before
// the view is shown again.
if (!ModelState.IsValid)
{
var rebuilt = await users.BuildCreateModelAsync();
input.Roles = rebuilt.Roles;
return View(input);
}
var outcome = await users.CreateAsync(input);
if (outcome.IsFailure)
{
// A service failure becomes a model-level error shown above the form.
ModelState.AddModelError(string.Empty, outcome.Error.Message);
var rebuilt = await users.BuildCreateModelAsync();
input.Roles = rebuilt.Roles;
return View(input);
}
TempData["Success"] = "کاربر با موفقیت ایجاد شد.";
return RedirectToAction(nameof(Index));
}

[HttpGet("{id:guid}")]
[RequirePermission("identity.users.manage")]
public async Task<IActionResult> Edit(Guid id)
{
var model = await users.GetForEditAsync(id);
// SetCurrentUserFact ignores null, so it can run before the not-found check.
SetCurrentUserFact(model);
return model is null ? NotFound() : View(model);
}

[HttpPost("{id:guid}")]
[RequirePermission("identity.users.manage")]
public async Task<IActionResult> Edit(Guid id, UserEditModel input)
{
ArgumentNullException.ThrowIfNull(input);
// The route id must match the posted Id. A mismatch returns 400 before any lookup.
if (id != input.Id)
{
return BadRequest();
}
if (!ModelState.IsValid)
{
var rebuilt = await users.GetForEditAsync(id);
// An invalid post for a user who no longer exists returns 404.
if (rebuilt is null) return NotFound();
input.Roles = rebuilt.Roles;
input.DirectPermissions = rebuilt.DirectPermissions;
RestoreTwoFactorFacts(input, rebuilt);
return View(input);
}
var outcome = await users.UpdateAsync(input);
if (outcome.IsFailure)
{
ModelState.AddModelError(string.Empty, outcome.Error.Message);
var rebuilt = await users.GetForEditAsync(id);
// After a failed update, a missing user gives no 404. The lists fall back to empty, and only
// IsCurrentUser is refreshed among the two-factor facts.
input.Roles = rebuilt?.Roles ?? [];
input.DirectPermissions = rebuilt?.DirectPermissions ?? [];
RestoreTwoFactorFacts(input, rebuilt);
return View(input);
}
TempData["Success"] = "کاربر با موفقیت به‌روزرسانی شد.";
return RedirectToAction(nameof(Index));
}

[HttpPost("{id:guid}/active")]
[RequirePermission("identity.users.manage")]
public async Task<IActionResult> SetActive(Guid id, bool isActive)
{
var outcome = await users.SetActiveAsync(id, isActive);
// On failure the service message goes under "Error". On success the message depends on isActive.
TempData[outcome.IsFailure ? "Error" : "Success"] = outcome.IsFailure ? outcome.Error.Message : isActive ? "کاربر فعال شد." : "کاربر غیرفعال شد.";
return RedirectToAction(nameof(Index));
}

[HttpPost("{id:guid}/two-factor/reset")]
[ValidateAntiForgeryToken]
[RequirePermission("identity.users.two_factor.reset")]
public async Task<IActionResult> ResetTwoFactor(Guid id)
{
// The acting admin's own sign-in must have used multi-factor authentication.
if (!HasMultiFactorAssurance())
{
TempData["Error"] = "برای مدیریت TOTP دیگران، ابتدا TOTP حساب خودتان را فعال و با آن وارد شوید.";
return RedirectToAction(nameof(Edit), new { id });
}
// An unparseable actor id is refused. Admins cannot reset their own two-factor here.
if (!Guid.TryParse(userManager.GetUserId(User), out var actorId)) return Forbid();
if (actorId == id)
{
TempData["Error"] = "برای امنیت حساب، ورود دومرحله‌ای خودتان را از بخش امنیت پروفایل مدیریت کنید.";
return RedirectToAction(nameof(Edit), new { id });
}
var user = await userManager.FindByIdAsync(id.ToString()).ConfigureAwait(false);
if (user is null) return NotFound();
var status = await twoFactor.GetStatusAsync(user.Id, HttpContext.RequestAborted).ConfigureAwait(false);
// With no enabled TOTP, no pending enrollment and the Identity flag off, there is nothing to
// reset. This is reported as success without calling ResetAsync.
if (!status.IsEnabled && !status.HasPendingEnrollment && !user.TwoFactorEnabled)
{
TempData["Success"] = "TOTP این کاربر از قبل غیرفعال است و چیزی برای بازنشانی وجود ندارد.";
return RedirectToAction(nameof(Edit), new { id });
}
// A false result shows an error and writes no audit entry.
if (!await twoFactor.ResetAsync(user, HttpContext.RequestAborted).ConfigureAwait(false))
{
TempData["Error"] = "بازنشانی TOTP انجام نشد. دوباره تلاش کنید.";
return RedirectToAction(nameof(Edit), new { id });
}
await activityLogger.LogAsync("user.two_factor.admin_reset", "User", user.Id.ToString(), null).ConfigureAwait(false);
TempData["Success"] = "TOTP، کدهای بازیابی و نشست‌های قبلی کاربر با موفقیت بازنشانی شد.";
return RedirectToAction(nameof(Edit), new { id });
}

[HttpPost("{id:guid}/two-factor/unlock")]
[ValidateAntiForgeryToken]
[RequirePermission("identity.users.two_factor.reset")]
public async Task<IActionResult> UnlockTwoFactor(Guid id)
{
if (!HasMultiFactorAssurance())
{
TempData["Error"] = "برای مدیریت TOTP دیگران، ابتدا TOTP حساب خودتان را فعال و با آن وارد شوید.";
return RedirectToAction(nameof(Edit), new { id });
}
if (!Guid.TryParse(userManager.GetUserId(User), out var actorId)) return Forbid();
if (actorId == id)
{
TempData["Error"] = "رفع محدودیت TOTP حساب خودتان از این صفحه انجام نمی‌شود.";
return RedirectToAction(nameof(Edit), new { id });
}
var user = await userManager.FindByIdAsync(id.ToString()).ConfigureAwait(false);
if (user is null) return NotFound();
var status = await twoFactor.GetStatusAsync(user.Id, HttpContext.RequestAborted).ConfigureAwait(false);
// Unlocking proceeds only when a TOTP lock time is set or Identity lockout is in effect.
if (status.LockedUntilUtc is null && !await userManager.IsLockedOutAsync(user).ConfigureAwait(false))
{
TempData["Success"] = "محدودیت فعالی برای این کاربر وجود ندارد.";
return RedirectToAction(nameof(Edit), new { id });
}
// On success the key and recovery codes are kept, and only the restriction is lifted.
if (!await twoFactor.UnlockAsync(user, HttpContext.RequestAborted).ConfigureAwait(false))
{
TempData["Error"] = "رفع محدودیت TOTP انجام نشد. دوباره تلاش کنید.";
return RedirectToAction(nameof(Edit), new { id });
}
await activityLogger.LogAsync("user.two_factor.admin_unlocked", "User", user.Id.ToString(), null).ConfigureAwait(false);
TempData["Success"] = "محدودیت ورود و بررسی TOTP کاربر بدون حذف کلید یا کدهای بازیابی برداشته شد.";
return RedirectToAction(nameof(Edit), new { id });
}

private void SetCurrentUserFact(UserEditModel? model)
{
if (model is not null)
{
model.IsCurrentUser = IsCurrentUser(model.Id);
}
}

/// <summary>
/// Returns false when the signed-in user id is missing or is not a GUID.
/// </summary>
private bool IsCurrentUser(Guid id)
=> Guid.TryParse(userManager.GetUserId(User), out var actorId)
   && actorId == id;

/// <summary>
/// Matches any "amr" claim whose value is exactly "mfa", compared ordinally and case-sensitively.
/// </summary>
private bool HasMultiFactorAssurance()
=> User.FindAll("amr").Any(claim => string.Equals(claim.Value, "mfa", StringComparison.Ordinal));

/// <summary>
/// Replaces posted two-factor display values with those loaded from the store. When rebuilt is
/// null, only IsCurrentUser is set.
/// </summary>
private void RestoreTwoFactorFacts(UserEditModel input, UserEditModel? rebuilt)
{
input.IsCurrentUser = IsCurrentUser(input.Id);
if (rebuilt is null) return;
input.IsTwoFactorEnabled = rebuilt.IsTwoFactorEnabled;
input.TwoFactorEnabledOnUtc = rebuilt.TwoFactorEnabledOnUtc;
input.HasPendingTwoFactorEnrollment = rebuilt.HasPendingTwoFactorEnrollment;
input.TwoFactorEnrollmentExpiresOnUtc = rebuilt.TwoFactorEnrollmentExpiresOnUtc;
input.UnusedTwoFactorRecoveryCodes = rebuilt.UnusedTwoFactorRecoveryCodes;
input.TwoFactorLockedUntilUtc = rebuilt.TwoFactorLockedUntilUtc;
}

}
