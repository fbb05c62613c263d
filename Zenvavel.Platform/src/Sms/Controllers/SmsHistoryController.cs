using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Sms.Models;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Platform.Features.Sms.Controllers;

/// <summary>The sent-message history behind the <c>/admin/sms/history</c> menu entry, and one message's details.</summary>
[Area("Admin")]
[Route("admin/sms/history")]
[RequirePermission("sms.view")]
public sealed class SmsHistoryController(
    SmsHistoryQueryService history,
    SmsProviderConfigService gateways,
    ISmsProviderRegistry registry,
    ISmsTemplateRegistry templates,
    IPermissionChecker permissions,
    ISmsService sms) : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index([FromQuery] SmsHistoryQuery query, CancellationToken cancellationToken)
    {
        var counts = await history.GetStatusCountsAsync(query, cancellationToken).ConfigureAwait(false);
        // The counts ignore the status filter, so the total is the chosen status's count or all of them.
        var total = query.Status is { } status ? counts.GetValueOrDefault((int)status) : counts.Values.Sum();
        var configs = await gateways.ListAsync(cancellationToken).ConfigureAwait(false);

        return View(new SmsHistoryListModel
        {
            Query = query,
            Items = await history.GetPageAsync(query, total, cancellationToken).ConfigureAwait(false),
            Page = Math.Max(1, query.Page),
            TotalPages = (int)Math.Ceiling(total / (double)SmsHistoryQueryService.PageSize),
            TotalCount = total,
            Counts = counts,
            Gateways = [.. configs.Where(config => config.IsEnabled).Select(config => new SmsGatewayOption(
                config.Id, config.Name, registry.Find(config.ProviderId)?.Descriptor.Title ?? config.ProviderId,
                config.IsEnabled, config.IsDefault))],
            Templates = templates.All,
            GatewayNames = configs.ToDictionary(config => config.Id, config => config.Name),
            CanSend = await permissions.IsGrantedAsync("sms.send", cancellationToken).ConfigureAwait(false),
        });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Details(Guid id, CancellationToken cancellationToken)
    {
        var detail = await history.GetDetailAsync(id, cancellationToken).ConfigureAwait(false);
        if (detail is null)
        {
            return NotFound();
        }

        ViewData["CanSend"] = await permissions.IsGrantedAsync("sms.send", cancellationToken).ConfigureAwait(false);
        return View(detail);
    }

    [HttpPost("{id:guid}/cancel")]
    [RequirePermission("sms.send")]
    public async Task<IActionResult> Cancel(Guid id, CancellationToken cancellationToken)
    {
        var canceled = await sms.CancelAsync(id, cancellationToken).ConfigureAwait(false);
        return canceled.IsSuccess ? this.AjaxSuccess("ارسال پیامک لغو شد.") : this.AjaxFailure(canceled.Error.Message);
    }

    /// <summary>Queues the same message again as a new one: recipient, template and parameters or text, priority and gateway.</summary>
    [HttpPost("{id:guid}/resend")]
    [RequirePermission("sms.send")]
    public async Task<IActionResult> Resend(Guid id, CancellationToken cancellationToken)
    {
        var detail = await history.GetDetailAsync(id, cancellationToken).ConfigureAwait(false);
        if (detail is null)
        {
            return this.AjaxFailure("پیامک پیدا نشد.", 404);
        }

        var item = detail.Summary;
        var sent = await sms.SendAsync(new SmsSendRequest
        {
            Recipients = [item.Recipient],
            TemplateCode = item.TemplateCode,
            Parameters = detail.Parameters,
            Text = item.Text,
            Priority = item.Priority,
            ProviderConfigId = item.ProviderConfigId,
        }, cancellationToken).ConfigureAwait(false);
        if (sent.IsFailure)
        {
            return this.AjaxFailure(sent.Error.Message);
        }

        // A number held back (opted out) yields no message, only its rejection.
        return sent.Value.MessageIds.Count == 0
            ? this.AjaxFailure(sent.Value.Rejected.FirstOrDefault()?.Message ?? "پیامک ارسال نشد.")
            : this.AjaxSuccess("پیامک دوباره در صف ارسال قرار گرفت.", new { redirectUrl = $"/admin/sms/history/{sent.Value.MessageIds[0]}" });
    }
}
