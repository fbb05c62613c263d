/*
 * Runs the admin pages for backup export destinations: listing, creating, editing, testing,
 * browsing, importing from and deleting them. Each action hands storage and remote work to the
 * destination service. Each action also looks up the provider's descriptor in the storage
 * registry, so a destination whose provider is not registered still shows in the list but cannot
 * be edited. Page actions report errors through TempData and then redirect, while Save and Test
 * answer with AJAX success or failure results. Saves and imports are written to the activity log
 * only after the service call succeeds.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Platform.Features.Backups.Models;
using Zenvavel.Platform.Features.Backups.Services;

namespace Zenvavel.Platform.Features.Backups.Controllers;

/// <summary>مدیریت مقصدهای خروج پشتیبان در پوسته.</summary>
[Area("Admin")]
[Route("admin/backups/destinations")]
[RequirePermission(BackupPermissions.View)]
public sealed class BackupDestinationsController(
    BackupDestinationService destinations,
    IBackupStorageRegistry registry,
    IActivityLogger activityLogger) : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var all = await destinations.ListAsync(cancellationToken).ConfigureAwait(false);
        // Providers holds the descriptor of every registered provider, whether or not a
        // destination uses it, so the page can offer each type for creation.
        return View(new BackupDestinationListViewModel
        {
            Destinations = [.. all.Select(Map)],
            Providers = [.. registry.All.Select(provider => provider.Descriptor)],
        });
    }

    [HttpGet("create")]
    [RequirePermission(BackupPermissions.Create)]
    public IActionResult Create([FromQuery] string? provider)
    {
        // A missing or unknown provider query sends the user back to the list with an error
        // instead of showing an empty form.
        var descriptor = registry.Find(provider)?.Descriptor;
        if (descriptor is null)
        {
            TempData["Error"] = "نوع مقصد نامعتبر است.";
            return RedirectToAction(nameof(Index));
        }

        // The Edit view is reused with no Id. Values start from each field's default and are keyed
        // case-insensitively. Nothing is stored yet, so no secret is marked present.
        return View("Edit", new BackupDestinationEditViewModel
        {
            Provider = descriptor,
            Values = descriptor.Fields.ToDictionary(
                field => field.Key,
                field => field.DefaultValue,
                StringComparer.OrdinalIgnoreCase),
            SecretsPresent = [],
        });
    }

    /// <summary>
    /// Editing an existing destination is gated by the Create permission, not a separate edit
    /// permission.
    /// </summary>
    [HttpGet("{id:guid}")]
    [RequirePermission(BackupPermissions.Create)]
    public async Task<IActionResult> Edit(Guid id, CancellationToken cancellationToken)
    {
        var destination = await destinations.FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (destination is null)
        {
            return NotFound();
        }

        // A destination can outlive its provider's registration. Without a descriptor the form
        // cannot be built, so the user goes back to the list.
        var descriptor = registry.Find(destination.ProviderId)?.Descriptor;
        if (descriptor is null)
        {
            TempData["Error"] = $"نوع مقصد «{destination.ProviderId}» روی این سایت نصب نیست.";
            return RedirectToAction(nameof(Index));
        }

        return View(new BackupDestinationEditViewModel
        {
            Id = destination.Id,
            Name = destination.Name,
            IsEnabled = destination.IsEnabled,
            DeleteLocalAfterUpload = destination.DeleteLocalAfterUpload,
            Provider = descriptor,
            Values = destinations.ReadEditableValues(destination),
            SecretsPresent = [.. descriptor.Fields.Where(field => field.Secret && destinations.HasSecret(destination, field.Key)).Select(field => field.Key)],
        });
    }

    [HttpPost("save")]
    [RequirePermission(BackupPermissions.Create)]
    public async Task<IActionResult> Save(
        [FromForm] Guid? id,
        [FromForm] string name,
        [FromForm] string provider,
        [FromForm] bool isEnabled,
        [FromForm] bool deleteLocalAfterUpload,
        CancellationToken cancellationToken)
    {
        // A null id creates a destination and a given id updates one. The same check picks the
        // audit event name below.
        if (string.IsNullOrWhiteSpace(name))
        {
            return this.AjaxFailure("نام مقصد را وارد کنید.");
        }

        var descriptor = registry.Find(provider)?.Descriptor;
        if (descriptor is null)
        {
            return this.AjaxFailure("نوع مقصد نامعتبر است.");
        }

        // Only keys declared by the descriptor are read from the form, so extra posted fields are
        // ignored. A field that was not posted becomes an empty string.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in descriptor.Fields)
        {
            // A form key may carry several values, so a Boolean field is true if any of them is
            // "true". For example, ["true","false"] gives "true", while ["false"] or nothing gives
            // "false".
            values[field.Key] = field.Type == BackupStorageFieldType.Boolean
                ? (Request.Form[field.Key].Contains("true") ? "true" : "false")
                : Request.Form[field.Key].ToString();
        }

        // The service validates and stores the destination. On failure its message goes back to
        // the client and nothing is logged.
        var saved = await destinations.SaveAsync(id, name, provider, isEnabled, deleteLocalAfterUpload, values, cancellationToken).ConfigureAwait(false);
        if (saved.IsFailure)
        {
            return this.AjaxFailure(saved.Error.Message);
        }

        // saved.Value is the destination's id and serves as the logged entity key. The submitted
        // name is the log text.
        await activityLogger.LogAsync(
            id.HasValue ? "system.backup.destination_updated" : "system.backup.destination_created",
            nameof(Domain.BackupDestination),
            saved.Value.ToString(),
            name,
            cancellationToken).ConfigureAwait(false);

        // The client is sent to the list page. Id carries the new id after a create.
        return this.AjaxSuccess("مقصد ذخیره شد.", new
        {
            RedirectUrl = "/admin/backups/destinations",
            Id = saved.Value,
        });
    }

    [HttpPost("{id:guid}/test")]
    [RequirePermission(BackupPermissions.Create)]
    public async Task<IActionResult> Test(Guid id, CancellationToken cancellationToken)
    {
        var result = await destinations.TestAsync(id, cancellationToken).ConfigureAwait(false);
        return result.IsSuccess
            ? this.AjaxSuccess("اتصال برقرار است و امکان نوشتن وجود دارد.")
            : this.AjaxFailure(result.Error.Message);
    }

    [HttpGet("{id:guid}/browse")]
    [RequirePermission(BackupPermissions.Restore)]
    public async Task<IActionResult> Browse(Guid id, CancellationToken cancellationToken)
    {
        // The destination is loaded first so an unknown id gives 404 and the view has its name. A
        // failed listing redirects to the list with the service's message.
        var destination = await destinations.FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (destination is null)
        {
            return NotFound();
        }

        var files = await destinations.BrowseAsync(id, cancellationToken).ConfigureAwait(false);
        if (files.IsFailure)
        {
            TempData["Error"] = files.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        return View(new BackupDestinationBrowseViewModel
        {
            Id = destination.Id,
            Name = destination.Name,
            Files = files.Value,
        });
    }

    [HttpPost("{id:guid}/import")]
    [RequirePermission(BackupPermissions.Restore)]
    public async Task<IActionResult> Import(Guid id, [FromForm] string reference, CancellationToken cancellationToken)
    {
        // The signed-in user's name may be null and is passed for attribution of the import.
        var identity = User.Identity?.Name;
        var imported = await destinations.ImportAsync(id, reference, identity, cancellationToken).ConfigureAwait(false);
        if (imported.IsFailure)
        {
            TempData["Error"] = imported.Error.Message;
            // On failure the user returns to the browse page of the same destination.
            return RedirectToAction(nameof(Browse), new { id });
        }

        // imported.Value identifies the new local backup. It is logged together with the remote
        // reference it came from.
        await activityLogger.LogAsync("system.backup.imported_remote", "Backup", imported.Value.ToString(), reference, cancellationToken).ConfigureAwait(false);
        TempData["Success"] = "بسته از مقصد راه‌دور دریافت شد و آمادهٔ بازیابی است.";
        return Redirect("/admin/backups");
    }

    [HttpPost("{id:guid}/delete")]
    [RequirePermission(BackupPermissions.Delete)]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var result = await destinations.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        // Both outcomes redirect to the list. The success text notes that packages already sent
        // stay on the destination.
        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess
            ? "مقصد حذف شد. بسته‌هایی که قبلاً ارسال شده‌اند روی مقصد باقی می‌مانند."
            : result.Error.Message;
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// A destination whose provider is not registered still maps: the title falls back to the
    /// provider id, the icon to "bi-cloud", and IsInstalled is false.
    /// </summary>
    private BackupDestinationListItem Map(Domain.BackupDestination destination)
        => new()
        {
            Id = destination.Id,
            Name = destination.Name,
            ProviderId = destination.ProviderId,
            ProviderTitle = registry.Find(destination.ProviderId)?.Descriptor.Title ?? destination.ProviderId,
            ProviderIcon = registry.Find(destination.ProviderId)?.Descriptor.Icon ?? "bi-cloud",
            IsEnabled = destination.IsEnabled,
            IsInstalled = registry.Find(destination.ProviderId) is not null,
            DeleteLocalAfterUpload = destination.DeleteLocalAfterUpload,
            LastTestUtc = destination.LastTestUtc,
            LastTestSucceeded = destination.LastTestSucceeded,
            LastTestError = destination.LastTestError,
        };
}
