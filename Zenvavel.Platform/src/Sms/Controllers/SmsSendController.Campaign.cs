/*
 * Creates an SMS campaign from the admin send form and queues it through the campaign service. The
 * action reads the form fields, picks the mode, and parses an optional send time. It turns pasted
 * numbers and two JSON fields into an SmsCampaignRequest, then passes it to the service with the
 * current user's id. A bad date or a failed creation returns a 422 AJAX failure before any
 * activity is logged. On success it logs the start and returns the new id and a link to the
 * campaign's detail page.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Sms.Domain;
using Zenvavel.Platform.Features.Sms.Models;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Platform.Features.Sms.Controllers;

public sealed partial class SmsSendController
{
    [HttpPost("send")]
    [RequestSizeLimit(24 * 1024 * 1024)]
    public async Task<IActionResult> Send(
        [FromForm] string? name, [FromForm] string? mode, [FromForm] string? templateCode,
        [FromForm] string? text, [FromForm] Guid? providerConfigId, [FromForm] string? priority,
        [FromForm] string? sendAt, [FromForm] string? numbers, [FromForm] Guid[]? userIds,
        [FromForm] string[]? segments, [FromForm] string? fileRows, [FromForm] string? parameters,
        CancellationToken cancellationToken)
    {
        // Only "freetext", in any letter case, selects free text; null, empty or any other value
        // falls back to Template.
        var campaignMode = string.Equals(mode, "freetext", StringComparison.OrdinalIgnoreCase)
            ? SmsCampaignMode.FreeText : SmsCampaignMode.Template;
        DateTimeOffset? schedule = null;
        // A missing or blank sendAt leaves schedule null; only a non-blank value that fails to
        // parse is rejected.
        if (!string.IsNullOrWhiteSpace(sendAt))
        {
            if (!PersianDate.TryParseLocal(sendAt, out var parsed))
            {
                return this.AjaxFailure("تاریخ و ساعت ارسال معتبر نیست. قالب درست: ۱۴۰۵/۰۵/۱۲ ۰۹:۳۰", 422);
            }

            schedule = parsed;
        }

        // Only the field that matches the mode is kept, so a template code sent with a free-text
        // campaign is ignored, and the reverse. Pasted numbers are parsed with the "98" argument,
        // and the parser's rejects are discarded. The cap is applied after parsing, so it counts
        // only accepted numbers, and each kept number is stored in international form.
        var request = new SmsCampaignRequest
        {
            Name = name ?? string.Empty,
            Mode = campaignMode,
            TemplateCode = campaignMode == SmsCampaignMode.Template ? templateCode : null,
            Text = campaignMode == SmsCampaignMode.FreeText ? text : null,
            ProviderConfigId = providerConfigId,
            Priority = ParsePriority(priority),
            SendAtUtc = schedule,
            ManualNumbers = SmsPhoneNumbers.ParseList(numbers, out _, "98").Take(MaxPastedNumbers).Select(number => number.International).ToList(),
            UserIds = userIds ?? [],
            SegmentKeys = segments ?? [],
            FileRows = ReadFileRows(fileRows),
            Parameters = ReadParameters(parameters)
        };

        var campaignId = await campaigns.CreateAsync(request, currentUser.UserId, cancellationToken)
            .ConfigureAwait(false);
        // Creation errors carry the service's own message back to the form, and nothing is logged.
        if (campaignId.IsFailure)
        {
            return this.AjaxFailure(campaignId.Error.Message, 422);
        }

        // Logged only after creation succeeds, keyed by the new campaign id with the campaign name
        // as detail.
        await activityLogger.LogAsync("sms.campaign_started", "SmsCampaign", campaignId.Value.ToString(),
            request.Name, cancellationToken).ConfigureAwait(false);
        // The link path matches the Campaign detail route under admin/sms.
        return this.AjaxSuccess("کمپین ساخته شد و در صف ارسال قرار گرفت.", new
        {
            id = campaignId.Value,
            url = SiteLink.UnderSite(Request, $"/admin/sms/campaigns/{campaignId.Value}")
        });
    }
}
