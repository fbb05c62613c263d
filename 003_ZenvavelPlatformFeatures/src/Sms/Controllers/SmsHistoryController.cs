using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Sms;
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
    IPermissionChecker permissions) : Controller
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
        return detail is null ? NotFound() : View(detail);
    }
}
