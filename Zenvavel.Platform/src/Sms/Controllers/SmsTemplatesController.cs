/*
 * Lets holders of the template-management permission link each registered SMS template code to
 * template identifiers on configured gateways: list and edit those links, save, delete, and send a
 * test message. Gateway configs are loaded once per request through LoadGatewaysAsync. Their
 * Id-to-Name lookup lets ToItem label each mapping, and a mapping whose gateway is no longer
 * listed gets a fixed fallback label. The POST actions answer with AJAX success or failure results
 * rather than views. Save and TestSend write an activity entry only after the service reports
 * success.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Sms.Domain;
using Zenvavel.Platform.Features.Sms.Models;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Platform.Features.Sms.Controllers;

[Area("Admin")]
[Route("admin/sms/templates")]
[RequirePermission("sms.templates.manage")]
public sealed class SmsTemplatesController : Controller
{
    private readonly ISmsTemplateRegistry templates;
    /// <summary>
    /// Resolves a gateway config's ProviderId to provider metadata. Find can return null, so each
    /// use falls back: to the raw ProviderId for titles and to null for help text.
    /// </summary>
    private readonly ISmsProviderRegistry registry;
    private readonly SmsTemplateMappingService mappings;
    private readonly SmsProviderConfigService gateways;
    private readonly ISmsService sms;
    private readonly IActivityLogger activityLogger;

    public SmsTemplatesController(ISmsTemplateRegistry templates, ISmsProviderRegistry registry, SmsTemplateMappingService mappings,
        SmsProviderConfigService gateways, ISmsService sms, IActivityLogger activityLogger)
    {
        this.templates = templates;
        this.registry = registry;
        this.mappings = mappings;
        this.gateways = gateways;
        this.sms = sms;
        this.activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var gatewayOptions = await LoadGatewaysAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two configs share an Id; otherwise every mapping's gateway name
        // becomes a single lookup.
        var byName = gatewayOptions.ToDictionary(option => option.Id, option => option.Name);
        var all = await mappings.ListAsync(cancellationToken).ConfigureAwait(false);

        // Rows come from templates.All, not from stored mappings, so a mapping whose TemplateCode
        // matches no registered descriptor never appears. Codes match ignoring case, so "OTP" and
        // "otp" pair up. Each descriptor scans the full mapping list.
        var model = new SmsTemplateListViewModel
        {
            Gateways = gatewayOptions,
            Templates =
            [
                .. templates.All
                    .Select(descriptor => new SmsTemplateListItem
                    {
                        Descriptor = descriptor,
                        Mappings =
                        [
                            .. all.Where(mapping => string.Equals(mapping.TemplateCode, descriptor.Code, StringComparison.OrdinalIgnoreCase))
                                .Select(mapping => ToItem(mapping, byName))
                        ]
                    })
            ]
        };
        return View(model);
    }

    [HttpGet("{code}")]
    public async Task<IActionResult> Edit(string code, CancellationToken cancellationToken)
    {
        // An unknown code returns 404 before any gateway or mapping data is loaded.
        var descriptor = templates.Find(code);
        if (descriptor is null)
        {
            return NotFound();
        }

        var gatewayOptions = await LoadGatewaysAsync(cancellationToken).ConfigureAwait(false);
        var byName = gatewayOptions.ToDictionary(option => option.Id, option => option.Name);
        // Queries with descriptor.Code rather than the route value, so the registry's own spelling
        // of the code is used.
        var all = await mappings.ListForCodeAsync(descriptor.Code, cancellationToken).ConfigureAwait(false);

        // راهنمای شناسهٔ قالب هر درگاه، برای برچسب روی فهرست
        var providerConfigs = await gateways.ListAsync(cancellationToken).ConfigureAwait(false);

        // TemplateIdHelp is keyed by gateway config Id. Its value is null when the provider is not
        // registered or offers no help text.
        var model = new SmsTemplateEditViewModel
        {
            Descriptor = descriptor,
            Gateways = gatewayOptions,
            Mappings = [.. all.Select(mapping => ToItem(mapping, byName))],
            TemplateIdHelp = providerConfigs.ToDictionary(config => config.Id, config => registry.Find(config.ProviderId)?.Descriptor.TemplateIdHelp)
        };

        return View(model);
    }

    [HttpPost("save")]
    public async Task<IActionResult> Save([FromForm] string templateCode, [FromForm] Guid providerConfigId, [FromForm] string providerTemplateId,
        [FromForm] bool isEnabled, [FromForm] bool isPreferred, [FromForm] string? sampleText, [FromForm] string? note, CancellationToken cancellationToken)
    {
        // A null providerTemplateId is stored as an empty string. Any further validation is left
        // to SaveAsync, whose failure is returned as-is.
        var saved = await mappings.SaveAsync(new SmsTemplateMappingInput
        {
            TemplateCode = templateCode,
            ProviderConfigId = providerConfigId,
            ProviderTemplateId = providerTemplateId ?? string.Empty,
            IsEnabled = isEnabled,
            IsPreferred = isPreferred,
            SampleText = sampleText,
            Note = note
        }, cancellationToken).ConfigureAwait(false);

        if (saved.IsFailure)
        {
            return this.AjaxFailure(saved.Error.Message);
        }

        // Logged against the saved mapping's Id, with a description of the form "code →
        // providerTemplateId". This uses the raw form value, so a null value yields just "code →
        // ".
        await activityLogger.LogAsync("sms.template_mapped", "SmsTemplateMapping", saved.Value.ToString(), templateCode + " → " + providerTemplateId, cancellationToken).ConfigureAwait(false);
        return this.AjaxSuccess("نگاشت قالب ذخیره شد.", new { id = saved.Value });
    }

    [HttpPost("{id:guid}/delete")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        var deleted = await mappings.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
        // No activity entry is written for deletions.
        return deleted.IsSuccess ? this.AjaxSuccess("نگاشت حذف شد.") : this.AjaxFailure(deleted.Error.Message);
    }

    /// <summary>
    /// Besides the class-level permission, this action carries sms.send, because it sends a real
    /// message.
    /// </summary>
    [HttpPost("test-send")]
    [RequirePermission("sms.send")]
    public async Task<IActionResult> TestSend([FromForm] string templateCode, [FromForm] string recipient, [FromForm] Guid? providerConfigId, CancellationToken cancellationToken)
    {
        var descriptor = templates.Find(templateCode);
        if (descriptor is null)
        {
            return this.AjaxFailure("این قالب تعریف نشده است.");
        }

        // مقدار آزمایشی برای هر پارامتر: نمونه‌ای که تعریف شده است، در غیر این صورت عدد ثابت ۱۲۳۴۵
        var values = descriptor.Parameters
            .Select(parameter => new SmsParameterValue(parameter.Name, string.IsNullOrWhiteSpace(parameter.Sample) ? "۱۲۳۴۵" : parameter.Sample))
            .ToList();

        // Sends immediately at High priority with BypassSuppression set. A null providerConfigId
        // is passed through unchanged, leaving the choice of gateway to the SMS service. A null
        // recipient becomes a single empty-string recipient.
        var sent = await sms.SendNowAsync(new SmsSendRequest
        {
            Recipients = new[] { recipient ?? string.Empty },
            TemplateCode = descriptor.Code,
            Parameters = values,
            Priority = SmsPriority.High,
            ProviderConfigId = providerConfigId,
            BypassSuppression = true
        }, cancellationToken).ConfigureAwait(false);

        if (sent.IsFailure)
        {
            return this.AjaxFailure(sent.Error.Message);
        }

        // The audit entry is keyed by the platform MessageId, not the provider's id.
        await activityLogger.LogAsync("sms.test_sent", "SmsMessage", sent.Value.MessageId.ToString(), templateCode, cancellationToken).ConfigureAwait(false);
        // The provider's message id is appended to the reply only when it is non-empty.
        return this.AjaxSuccess(string.IsNullOrEmpty(sent.Value.ProviderMessageId) ? "پیامک آزمایشی ارسال شد." : "پیامک آزمایشی ارسال شد. شناسهٔ درگاه: " + sent.Value.ProviderMessageId);
    }

    /// <summary>
    /// Builds one option per gateway config, in list order. If ProviderId "x" is not registered,
    /// the option's title is "x" itself.
    /// </summary>
    private async Task<IReadOnlyList<SmsGatewayOption>> LoadGatewaysAsync(CancellationToken cancellationToken)
    {
        var configs = await gateways.ListAsync(cancellationToken).ConfigureAwait(false);
        var options = new List<SmsGatewayOption>();
        options.AddRange(configs.Select(config => new SmsGatewayOption(config.Id, config.Name, registry.Find(config.ProviderId)?.Descriptor.Title ?? config.ProviderId, config.IsEnabled, config.IsDefault)));

        return options;
    }

    /// <summary>
    /// Copies the mapping's fields for display. A ProviderConfigId that is missing from
    /// gatewayNames gets a fixed fallback name instead of throwing.
    /// </summary>
    private static SmsTemplateMappingItem ToItem(SmsTemplateMapping mapping, IReadOnlyDictionary<Guid, string> gatewayNames)
        => new()
        {
            Id = mapping.Id,
            ProviderConfigId = mapping.ProviderConfigId,
            ProviderName = gatewayNames.GetValueOrDefault(mapping.ProviderConfigId, "درگاه حذف‌شده"),
            ProviderTemplateId = mapping.ProviderTemplateId,
            IsEnabled = mapping.IsEnabled,
            IsPreferred = mapping.IsPreferred,
            SampleText = mapping.SampleText,
            Note = mapping.Note
        };
}
