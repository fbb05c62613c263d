/*
 * Serves the admin SMS campaign pages under admin/sms: a list, a detail view, a progress poll and
 * cancellation, plus the helpers the Send action uses. The class carries the Send permission
 * attribute, and the three read actions also carry the View permission attribute. The list and
 * detail actions load campaigns from the campaign service and map each one through ToListItem,
 * which looks up template titles in the template registry. Cancel asks the service to cancel the
 * campaign and records how many messages it reported. The static helpers turn the priority text
 * and the JSON form fields into request values and never throw on bad input.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Sms.Domain;
using Zenvavel.Platform.Features.Sms.Models;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Platform.Features.Sms.Controllers;

/// <summary>
/// Campaign creation and campaign monitoring.
/// </summary>
[Area("Admin")]
[Route("admin/sms")]
[RequirePermission(SmsPermissions.Send)]
public sealed partial class SmsSendController(
    SmsCampaignService campaigns,
    SmsProviderConfigService gateways,
    SmsTemplateMappingService mappings,
    ISmsProviderRegistry registry,
    ISmsTemplateRegistry templates,
    ISmsAudienceRegistry audiences,
    ISettingsService settings,
    ICurrentUser currentUser,
    IActivityLogger activityLogger) : Controller
{
    /// <summary>
    /// Upper bound on pasted numbers that Send keeps; any valid numbers beyond it are dropped
    /// without an error.
    /// </summary>
    private const int MaxPastedNumbers = 20_000;

    [HttpGet("campaigns")]
    [RequirePermission(SmsPermissions.View)]
    public async Task<IActionResult> Campaigns(CancellationToken cancellationToken)
    {
        // Every returned campaign is mapped through ToListItem, so each row with a template code
        // costs one registry lookup.
        var rows = await campaigns.ListAsync(100, cancellationToken).ConfigureAwait(false);
        return View(new SmsCampaignListModel
        {
            CanSend = true,
            Campaigns = rows.Select(ToListItem).ToList()
        });
    }

    [HttpGet("campaigns/{id:guid}")]
    [RequirePermission(SmsPermissions.View)]
    public async Task<IActionResult> Campaign(Guid id, CancellationToken cancellationToken)
    {
        var campaign = await campaigns.FindAsync(id, cancellationToken).ConfigureAwait(false);
        // An unknown id gives a plain 404 here, while Progress answers an unknown id with an AJAX
        // failure.
        return campaign is null ? NotFound() : View(ToListItem(campaign));
    }

    [HttpGet("campaigns/{id:guid}/progress")]
    [RequirePermission(SmsPermissions.View)]
    public async Task<IActionResult> Progress(Guid id, CancellationToken cancellationToken)
    {
        var progress = await campaigns.GetProgressAsync(id, cancellationToken).ConfigureAwait(false);
        // Status is sent both as its numeric enum value and as a display label, and the counters
        // and percent pass through from the service unchanged.
        return progress is null
            ? this.AjaxFailure("کمپین پیدا نشد.", 422)
            : this.AjaxSuccess(string.Empty, new
            {
                status = (int)progress.Status,
                label = SmsDisplay.Label(progress.Status),
                total = progress.Total,
                pending = progress.Pending,
                sent = progress.Sent,
                delivered = progress.Delivered,
                failed = progress.Failed,
                canceled = progress.Canceled,
                percent = progress.Percent,
                isRunning = progress.IsRunning
            });
    }

    /// <summary>
    /// Has no View attribute of its own, so only the class-level Send permission attribute applies.
    /// </summary>
    [HttpPost("campaigns/{id:guid}/cancel")]
    public async Task<IActionResult> CancelCampaign(Guid id, CancellationToken cancellationToken)
    {
        var canceled = await campaigns.CancelAsync(id, cancellationToken).ConfigureAwait(false);
        if (canceled.IsFailure)
        {
            return this.AjaxFailure(canceled.Error.Message, 422);
        }

        // The count the service returns is logged as the number of pending messages, then shown to
        // the user in Persian digits.
        await activityLogger.LogAsync("sms.campaign_canceled", "SmsCampaign", id.ToString(),
            $"{canceled.Value} pending", cancellationToken).ConfigureAwait(false);
        return this.AjaxSuccess($"{canceled.Value.ToString().ToPersianDigits()} پیامک در انتظار لغو شد.");
    }

    /// <summary>
    /// The Web defaults read camelCase JSON property names and match them without regard to case;
    /// one static instance is shared by both readers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// TemplateTitle is null when the campaign has no template code or when the registry finds no
    /// template for that code.
    /// </summary>
    private SmsCampaignListItem ToListItem(SmsCampaign campaign) => new()
    {
        Id = campaign.Id,
        Name = campaign.Name,
        Mode = campaign.Mode,
        Status = campaign.Status,
        TemplateCode = campaign.TemplateCode,
        TemplateTitle = string.IsNullOrEmpty(campaign.TemplateCode) ? null : templates.Find(campaign.TemplateCode!)?.Title,
        AudienceSummary = campaign.AudienceSummary,
        TotalRecipients = campaign.TotalRecipients,
        RejectedCount = campaign.RejectedCount,
        CreatedOnUtc = campaign.CreatedOnUtc,
        ScheduledForUtc = campaign.ScheduledForUtc,
        CompletedOnUtc = campaign.CompletedOnUtc,
        ErrorMessage = campaign.ErrorMessage
    };

    /// <summary>
    /// Matching ignores letter case, so "CRITICAL" gives Critical; null, empty, "bulk" or any
    /// unknown text gives Bulk.
    /// </summary>
    private static SmsPriority ParsePriority(string? value) => value?.ToLowerInvariant() switch
    {
        "critical" => SmsPriority.Critical,
        "normal" => SmsPriority.Normal,
        _ => SmsPriority.Bulk
    };

    /// <summary>
    /// Blank input, a JSON null and malformed JSON all give an empty list, so bad parameters never
    /// fail the request here.
    /// </summary>
    private static IReadOnlyList<SmsParameterValue> ReadParameters(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<SmsParameterValue>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Works the same way as ReadParameters: malformed or null file-row JSON adds no file
    /// recipients and raises no error.
    /// </summary>
    private static IReadOnlyList<SmsFileRecipient> ReadFileRows(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<SmsFileRecipient>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
