using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Storage;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Settings.Controllers;

/// <summary>
/// Chooses where the shared drive keeps its files and what each provider
/// connects with. The connection secrets are encrypted before they are
/// stored, and after a save they are shown only as a placeholder: the
/// administrator can never read them back, only replace them.
/// </summary>
[Area("Admin")]
[Route("admin/settings/storage")]
[RequirePermission("admin.settings.manage")]
public sealed class StorageSettingsController : Controller
{
    private readonly ISettingsService settings;
    private readonly IStorageProviderCatalog catalog;
    private readonly ISettingsSecretProtector secretProtector;
    private readonly IActivityLogger activityLogger;

    /// <summary>
    /// Merge treats a posted secret equal to this value as unchanged, so the view can show it in
    /// place of a stored secret without that value ever being encrypted.
    /// </summary>
    const string SecretPlaceholder = "••••••••";

    public StorageSettingsController(ISettingsService settings, IStorageProviderCatalog catalog,
        ISettingsSecretProtector secretProtector, IActivityLogger activityLogger)
    {
        this.settings = settings;
        this.catalog = catalog;
        this.secretProtector = secretProtector;
        this.activityLogger = activityLogger;
    }

    #region Index

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var model = await BuildAsync(cancellationToken);
        return View(model);
    }

    /// <summary>Saves the choice and, for the active provider, its configuration.</summary>
    [HttpPost("")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(StorageSettingsViewModel model, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        var stored = await settings.GetAsync<StorageSettings>(cancellationToken);
        // An unknown provider rejects the whole post before Merge, so none of the posted fields
        // are applied.
        var provider = catalog.Resolve(model.ActiveProviderId);
        if (provider is null)
        {
            ModelState.AddModelError(nameof(model.ActiveProviderId), "فضای ذخیره\u200Cسازی انتخاب\u200Cشده روی این سایت نصب نیست.");

            // BuildAsync rereads the persisted settings, so the fields edited in this post are not
            // shown back.
            return View(await BuildAsync(cancellationToken));
        }

        // Merge runs before IsConfigured so required fields filled in this same post count toward
        // completeness. Nothing is persisted until SaveAsync.
        Merge(stored, model);

        if (!IsConfigured(provider, stored))
        {
            ModelState.AddModelError(nameof(model.ActiveProviderId),
                "«" + provider.Descriptor.Title + "» هنوز کامل پیکربندی نشده است؛ اول فیلدهای الزامی\u200Cاش را پر کنید.");

            var incomplete = await BuildAsync(cancellationToken);
            incomplete.ActiveProviderId = stored.ActiveProviderId;

            return View(incomplete);
        }

        stored.ActiveProviderId = model.ActiveProviderId;
        // Out-of-range input is pulled to the bounds rather than refused: 0 becomes 1 and 5000
        // becomes 2048.
        stored.MaxUploadSizeMb = Math.Clamp(model.MaxUploadSizeMb, 1, 2048);
        // The upper bound is 24 * 60 = 1440 minutes, one day.
        stored.DownloadUrlMinutes = Math.Clamp(model.DownloadUrlMinutes, 1, 24 * 60);

        var saved = await settings.SaveAsync(stored, cancellationToken);
        if (saved.IsFailure)
        {
            TempData["Error"] = saved.Error.Message;

            return View(await BuildAsync(cancellationToken));
        }

        await activityLogger.LogAsync("settings.storage.updated", "Settings",
            StorageSettings.SettingsKey, stored.ActiveProviderId, cancellationToken);

        TempData["Success"] = "تنظیمات فضای ذخیره\u200Cسازی ذخیره شد.";

        // Redirecting after a successful post keeps a browser refresh from resubmitting the form.
        return RedirectToAction(nameof(Index));
    }

    #endregion

    #region Test Connection

    /// <summary>
    /// Checks one provider's settings by writing, reading and deleting a
    /// small file. The viewed form is saved first, because the admin
    /// expects the test to use the fields on the screen.
    /// </summary>
    [HttpPost("test/{providerId}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Test(string providerId, StorageSettingsViewModel model,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);

        var provider = catalog.Resolve(providerId);
        if (provider is null)
            return NotFound();

        var stored = await settings.GetAsync<StorageSettings>(cancellationToken);
        Merge(stored, model);
        // The test reads the stored settings, so the posted form is merged and saved first. A
        // blank or placeholder secret then falls back to the one already stored.
        await settings.SaveAsync(stored, cancellationToken);

        var result = await provider.TestAsync(Decrypt(provider, stored), cancellationToken);

        // The view is built after the save, so the page shows the merged values the test used.
        var view = await BuildAsync(cancellationToken);
        view.TestedProviderId = providerId;
        view.TestSucceeded = result.IsSuccess;
        view.TestMessage = result.IsSuccess
            ? "اتصال برقرار شد و نوشتن و حذف یک فایل آزمایشی موفق بود."
            : result.Error.Message;

        return View(nameof(Index), view);
    }

    #endregion

    #region Helpers

    private async Task<StorageSettingsViewModel> BuildAsync(CancellationToken cancellationToken)
    {
        var stored = await settings.GetAsync<StorageSettings>(cancellationToken);

        return new StorageSettingsViewModel
        {
            ActiveProviderId = stored.ActiveProviderId,
            MaxUploadSizeMb = stored.MaxUploadSizeMb,
            DownloadUrlMinutes = stored.DownloadUrlMinutes,
            Providers =
            [
                .. catalog.All.Select(descriptor => {
                    var provider = catalog.Resolve(descriptor.Id);
                    var values = stored.ValuesFor(descriptor.Id);

                    return new StorageProviderViewModel
                    {
                        Descriptor = descriptor,
                        IsActive = string.Equals(descriptor.Id, stored.ActiveProviderId, StringComparison.OrdinalIgnoreCase),
                        IsConfigured = IsConfigured(provider, stored),
                        Values = descriptor.Fields.ToDictionary(field => field.Key,
                            field => field.Secret ? null : values.TryGetValue(field.Key, out var value) ? value : field.DefaultValue, StringComparer.Ordinal),
                        StoredSecrets = descriptor.Fields.Where(field => field.Secret
                            && values.TryGetValue(field.Key, out var value) && !string.IsNullOrWhiteSpace(value)).Select(field => field.Key).ToHashSet(StringComparer.Ordinal)
                    };
                })
            ]
        };
    }

    /// <summary>
    /// Copies the posted fields into the stored settings, encrypting the
    /// secret ones. A secret left at the placeholder - or empty - keeps what
    /// is already stored, so saving the page never wipes a connection string.
    /// </summary>
    private void Merge(StorageSettings stored, StorageSettingsViewModel model)
    {
        foreach (var descriptor in catalog.All)
        {
            if (!stored.Providers.TryGetValue(descriptor.Id, out var single))
            {
                // Every provider in the catalog gets an entry, even one with no posted fields.
                single = new Dictionary<string, string?>(StringComparer.Ordinal);
                stored.Providers[descriptor.Id] = single;
            }

            foreach (var field in descriptor.Fields)
            {
                // Posted keys take the form "providerId.fieldKey", for example "disk.Path". A
                // field absent from the post keeps its stored value.
                if (!model.Values.TryGetValue(descriptor.Id + "." + field.Key, out var value))
                    continue;

                if (field.Secret)
                {
                    // A secret can be replaced but never cleared from this page, since blank and
                    // placeholder values both leave it as stored.
                    if (!string.IsNullOrWhiteSpace(value) && value != SecretPlaceholder)
                        single[field.Key] = secretProtector.Protect(value.Trim());
                }
                else
                {
                    // A blank non-secret field is stored as null, which clears it and counts as
                    // missing in IsConfigured.
                    single[field.Key] = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                }
            }
        }
    }

    /// <summary>
    /// True when every required field has a value. A storage fails where no
    /// file can be put, so a half-filled one is refused rather than chosen.
    /// </summary>
    private static bool IsConfigured(IStorageProvider provider, StorageSettings stored)
    {
        var values = stored.ValuesFor(provider.Descriptor.Id);

        // A provider with no required fields always counts as configured.
        return provider.Descriptor.Fields.Where(field => field.Required)
            .All(field => values.TryGetValue(field.Key, out var value) && !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>Decrypts a provider's stored fields into their usable form.</summary>
    private StorageProviderSettings Decrypt(IStorageProvider provider, StorageSettings stored)
    {
        var storedValues = stored.ValuesFor(provider.Descriptor.Id);
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in provider.Descriptor.Fields)
        {
            storedValues.TryGetValue(field.Key, out var raw);
            // Blank stored values fall back to the field default, and only non-blank secrets are
            // decrypted.
            values[field.Key] = string.IsNullOrWhiteSpace(raw) ? field.DefaultValue
                : field.Secret ? secretProtector.Unprotect(raw) : raw;
        }

        return new StorageProviderSettings(values);
    }

    #endregion
}
