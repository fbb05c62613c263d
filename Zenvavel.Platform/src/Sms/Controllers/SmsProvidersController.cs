using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Models;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Platform.Features.Sms.Controllers;

/// <summary>مدیریت درگاه‌های پیامک</summary>
[Area("Admin")]
[Route("admin/sms/providers")]
[RequirePermission("sms.providers.manage")]
public sealed class SmsProvidersController : Controller
{
    private readonly SmsProviderConfigService gateways;
    /// <summary>
    /// Registry of installed provider implementations. A null Find result means a provider id is
    /// not installed, and every action that looks one up handles that case.
    /// </summary>
    private readonly ISmsProviderRegistry registry;
    /// <summary>
    /// Used only by Index, which queries template mappings directly to count them per gateway.
    /// </summary>
    private readonly PlatformDbContext db;
    private readonly IActivityLogger activityLogger;

    public SmsProvidersController(
        SmsProviderConfigService gateways,
        ISmsProviderRegistry registry,
        PlatformDbContext dbContext,
        IActivityLogger activityLogger)
    {
        this.gateways = gateways;
        this.registry = registry;
        db = dbContext;
        this.activityLogger = activityLogger;
    }

    /// <summary>
    /// Builds the list page from three sources: the stored configs, a per-gateway count of template
    /// mappings, and the descriptors of all installed providers as Available.
    /// </summary>
    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var configs = await gateways.ListAsync(cancellationToken).ConfigureAwait(false);

        // Groups mappings by ProviderConfigId in one read-only query and yields a dictionary from
        // gateway id to count. Gateways with no mappings get no key, so GetValueOrDefault below
        // gives 0. Example: three mappings for gateway A and none for B gives {A: 3}, so B shows
        // 0.
        var mappingCounts = await db.Set<Domain.SmsTemplateMapping>().AsNoTracking()
            .GroupBy(mapping => mapping.ProviderConfigId)
            .Select(group => new { GatewayId = group.Key, Count = group.Count() })
            .ToDictionaryAsync(entry => entry.GatewayId, entry => entry.Count, cancellationToken)
            .ConfigureAwait(false);

        return View(new SmsProviderListViewModel
        {
            Gateways =
            [
                .. configs.Select(config =>
                {
                    // A config whose provider is not installed is still listed. Its title falls
                    // back to the raw provider id and its icon to a question-mark icon.
                    // IsInstalled is false, and credit lookup is reported as unsupported.
                    var descriptor = registry.Find(config.ProviderId)?.Descriptor;
                    return new SmsProviderListItem
                    {
                        Id = config.Id,
                        Name = config.Name,
                        ProviderId = config.ProviderId,
                        ProviderTitle = descriptor?.Title ?? config.ProviderId,
                        ProviderIcon = descriptor?.Icon ?? "bi-question-circle",
                        IsInstalled = descriptor is not null,
                        IsEnabled = config.IsEnabled,
                        IsDefault = config.IsDefault,
                        Priority = config.Priority,
                        DailyLimit = config.DailyLimit,
                        MappedTemplateCount = mappingCounts.GetValueOrDefault(config.Id),
                        LastTestUtc = config.LastTestUtc,
                        LastTestSucceeded = config.LastTestSucceeded,
                        LastTestError = config.LastTestError,
                        LastCredit = config.LastCredit,
                        LastCreditUtc = config.LastCreditUtc,
                        SupportsCredit = descriptor?.Supports(SmsProviderCapabilities.CreditLookup) ?? false
                    };
                })
            ],
            Available = [.. registry.All.Select(provider => provider.Descriptor)]
        });
    }

    [HttpGet("create")]
    public IActionResult Create([FromQuery] string? provider)
    {
        // An unknown or missing provider query redirects back to the list with an error in
        // TempData instead of rendering the form.
        var descriptor = registry.Find(provider)?.Descriptor;
        if (descriptor is null)
        {
            TempData["Error"] = "نوع درگاه نامعتبر است.";
            return RedirectToAction(nameof(Index));
        }

        // Reuses the Edit view with no Id, so the later Save posts a null id and creates a record.
        // The name defaults to the provider title and each field to its descriptor default.
        // ToDictionary throws if two field keys differ only in case.
        return View("Edit", new SmsProviderEditViewModel
        {
            Provider = descriptor,
            Name = descriptor.Title,
            Values = descriptor.Fields.ToDictionary(field => field.Key, field => field.DefaultValue, StringComparer.OrdinalIgnoreCase),
            SecretsPresent = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Edit(Guid id, CancellationToken cancellationToken)
    {
        var config = await gateways.FindAsync(id, cancellationToken).ConfigureAwait(false);
        // A missing config gives 404, while a config whose provider is not installed redirects
        // with a message.
        if (config is null)
        {
            return NotFound();
        }

        var descriptor = registry.Find(config.ProviderId)?.Descriptor;
        if (descriptor is null)
        {
            TempData["Error"] = $"نوع درگاه «{config.ProviderId}» روی این سایت نصب نیست.";
            return RedirectToAction(nameof(Index));
        }

        // SecretsPresent holds the keys of secret fields for which the service reports a stored
        // value, compared case-insensitively.
        return View(new SmsProviderEditViewModel
        {
            Id = config.Id,
            Name = config.Name,
            IsEnabled = config.IsEnabled,
            IsDefault = config.IsDefault,
            Priority = config.Priority,
            DailyLimit = config.DailyLimit,
            Provider = descriptor,
            Values = gateways.ReadEditableValues(config),
            SecretsPresent = descriptor.Fields.Where(field => field.Secret && gateways.HasSecret(config, field.Key))
                .Select(field => field.Key).ToHashSet(StringComparer.OrdinalIgnoreCase)
        });
    }

    /// <summary>
    /// Serves both create and update: a null id creates and any other id updates. Provider-specific
    /// settings are not bound as parameters; they are read from the raw form by the descriptor's
    /// field keys.
    /// </summary>
    [HttpPost("save")]
    public async Task<IActionResult> Save(
        [FromForm] Guid? id,
        [FromForm] string name,
        [FromForm] string provider,
        [FromForm] bool isEnabled,
        [FromForm] bool isDefault,
        [FromForm] int priority,
        [FromForm] int dailyLimit,
        CancellationToken cancellationToken)
    {
        // The name is checked before the provider, so a blank name is reported even when the
        // provider is also invalid.
        if (string.IsNullOrWhiteSpace(name))
        {
            return this.AjaxFailure("نام درگاه را وارد کنید.");
        }

        // The posted provider is checked against the registry, and the descriptor's Id, not the
        // raw posted string, is what gets saved.
        var descriptor = registry.Find(provider)?.Descriptor;
        if (descriptor is null)
        {
            return this.AjaxFailure("نوع درگاه نامعتبر است.");
        }

        // Keys are case-insensitive, matching the dictionaries used by Create and Edit.
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in descriptor.Fields)
        {
            // For a checkbox, any posted value equal to "true" for the key counts as checked, and
            // an absent key or other values give "false". Other fields take the posted values as
            // joined by ToString, or an empty string when the key is absent.
            values[field.Key] = field.Type == SmsProviderFieldType.Checkbox
                ? Request.Form[field.Key].Contains("true") ? "true" : "false"
                : Request.Form[field.Key].ToString();
        }

        var saved = await gateways.SaveAsync(
            new SmsProviderConfigInput
            {
                Id = id,
                Name = name,
                ProviderId = descriptor.Id,
                IsEnabled = isEnabled,
                IsDefault = isDefault,
                Priority = priority,
                DailyLimit = dailyLimit,
                Values = values
            },
            cancellationToken).ConfigureAwait(false);

        // A failure from the service is returned with its message, and no activity entry is
        // written.
        if (saved.IsFailure)
        {
            return this.AjaxFailure(saved.Error.Message);
        }

        // Logs only after a successful save, using the id returned by the service, so a create is
        // logged under the new record's id.
        await activityLogger.LogAsync(
            id is null ? "sms.gateway_created" : "sms.gateway_updated",
            "SmsProviderConfig", saved.Value.ToString(), name, cancellationToken).ConfigureAwait(false);

        // Returns the saved id and a redirect URL back to the list for the client to follow.
        return this.AjaxSuccess("درگاه ذخیره شد.", new { redirectUrl = "/admin/sms/providers", id = saved.Value });
    }

    [HttpPost("{id:guid}/test")]
    public async Task<IActionResult> Test(Guid id, CancellationToken cancellationToken)
    {
        // Test and Credit answer with AJAX results and write no activity entry, unlike Delete,
        // which redirects with TempData messages.
        var result = await gateways.TestAsync(id, cancellationToken).ConfigureAwait(false);
        return result.IsSuccess
            ? this.AjaxSuccess("اتصال با درگاه برقرار است و کلید پذیرفته شد.")
            : this.AjaxFailure(result.Error.Message);
    }

    [HttpPost("{id:guid}/credit")]
    public async Task<IActionResult> Credit(Guid id, CancellationToken cancellationToken)
    {
        // On success, the refreshed credit value is returned to the client as credit.
        var result = await gateways.RefreshCreditAsync(id, cancellationToken).ConfigureAwait(false);
        return result.IsSuccess
            ? this.AjaxSuccess("اعتبار به‌روزرسانی شد.", new { credit = result.Value })
            : this.AjaxFailure(result.Error.Message);
    }

    [HttpPost("{id:guid}/delete")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var result = await gateways.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        // A failed delete redirects with the service's message and writes no activity entry.
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        // Logged with no display name, only the deleted id.
        await activityLogger.LogAsync("sms.gateway_deleted", "SmsProviderConfig", id.ToString(), null,
            cancellationToken).ConfigureAwait(false);

        TempData["Success"] = "درگاه حذف شد.";
        return RedirectToAction(nameof(Index));
    }
}
