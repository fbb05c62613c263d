/*
 * Serves the SMS send-compose page and the AJAX endpoints it calls. Index builds the page model
 * from SMS settings, gateway configs, mapped template codes and audience segments. The other
 * actions each answer one client request: template details, parsing pasted numbers, searching
 * users, totalling segment sizes and reading an uploaded recipient file. All of them use services
 * held in the controller's fields and keep no state between requests.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Sms.Domain;
using Zenvavel.Platform.Features.Sms.Models;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Platform.Features.Sms.Controllers;

public sealed partial class SmsSendController
{
    [HttpGet("send")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // The four lookups are awaited one after another, and their results are combined only when
        // the page model is built below.
        var settingsResult = await settings.GetAsync<SmsSettings>(cancellationToken).ConfigureAwait(false);
        // Only enabled gateways reach the page, and each is titled by its registry provider's
        // descriptor, or by the raw ProviderId when the registry has no match.
        var gatewayRows = await gateways.ListAsync(cancellationToken).ConfigureAwait(false);
        // A template is marked IsReady only when its code appears in this set of mapped codes, so
        // unmapped templates are still listed but flagged as not ready.
        var mapped = await mappings.ListMappedCodesAsync(cancellationToken).ConfigureAwait(false);
        var segments = await audiences.GetSegmentsAsync(cancellationToken).ConfigureAwait(false);

        // MaxRecipients is fixed at 50,000 and is not read from settings.
        return View(new SmsSendPageModel
        {
            IsEnabled = settingsResult.IsEnabled,
            TestMode = settingsResult.TestMode,
            AllowFreeText = settingsResult.AllowFreeTextSend,
            MaxRecipients = SmsCampaignService.MaxRecipients,
            BulkBatchSize = settingsResult.BulkBatchSize,
            Segments = segments,
            Templates = templates.All.Select(descriptor => new SmsSendTemplateOption
            {
                Descriptor = descriptor,
                IsReady = mapped.Contains(descriptor.Code)
            }).ToList(),
            Gateways = gatewayRows.Where(config => config.IsEnabled).Select(config => new SmsGatewayOption(
                config.Id,
                config.Name,
                registry.Find(config.ProviderId)?.Descriptor.Title ?? config.ProviderId,
                config.IsEnabled,
                config.IsDefault)).ToList()
        });
    }

    [HttpGet("send/template/{code}")]
    public IActionResult Template(string code)
    {
        // Find yields null for an unknown code, and that case is answered with a 422 failure
        // rather than a not-found status.
        var descriptor = templates.Find(code);
        return descriptor is not null
            ? this.AjaxSuccess(string.Empty, new
            {
                code = descriptor.Code,
                title = descriptor.Title,
                sampleText = descriptor.SampleText,
                parameters = descriptor.Parameters.Select(parameter => new
                {
                    name = parameter.Name,
                    label = parameter.Label,
                    sample = parameter.Sample,
                    required = parameter.Required,
                    maxLength = parameter.MaxLength,
                    help = parameter.Help
                })
            })
            : this.AjaxFailure("این قالب تعریف نشده است.", 422);
    }

    [HttpPost("send/parse-numbers")]
    public IActionResult ParseNumbers([FromForm] string? numbers, CancellationToken cancellationToken)
    {
        // Country code 98 is the default used for numbers written without an international prefix.
        var parsed = SmsPhoneNumbers.ParseList(numbers, out var rejected, "98");
        // The valid list is capped at MaxPastedNumbers and validCount reports the capped size. The
        // rejected list shows at most 50 entries while rejectedCount keeps the full total, so 70
        // rejected numbers give 50 entries and a count of 70. display previews only the first 10
        // numbers in national form.
        return this.AjaxSuccess(string.Empty, new
        {
            valid = parsed.Take(MaxPastedNumbers).Select(number => number.International),
            validCount = Math.Min(parsed.Count, MaxPastedNumbers),
            rejected = rejected.Take(50),
            rejectedCount = rejected.Count,
            display = parsed.Take(10).Select(number => number.National.ToPersianDigits())
        });
    }

    [HttpGet("send/search-users")]
    public async Task<IActionResult> SearchUsers([FromQuery] string? term, CancellationToken cancellationToken)
    {
        // A null term is searched as an empty string. At most 20 profiles are fetched, and those
        // without a phone number are dropped afterwards, so fewer than 20 users can come back.
        var profiles = await audiences.SearchAsync(term ?? string.Empty, take: 20, cancellationToken)
            .ConfigureAwait(false);
        return this.AjaxSuccess(string.Empty, new
        {
            users = profiles.Where(profile => !string.IsNullOrWhiteSpace(profile.PhoneNumber)).Select(profile => new
            {
                id = profile.UserId,
                name = profile.DisplayName,
                phone = SmsDisplay.Phone(profile.PhoneNumber),
                confirmed = profile.IsPhoneConfirmed
            })
        });
    }

    [HttpPost("send/segment-size")]
    public async Task<IActionResult> SegmentSize([FromForm] string[]? segments, CancellationToken cancellationToken)
    {
        // For example, segments of 300 and 200 users that share 50 people give a total of 500, not
        // 450.
        var total = 0;
        // Sizes are summed per segment, so a user in two segments is counted twice; unknown keys
        // add nothing.
        foreach (var key in segments ?? [])
        {
            var provider = audiences.Find(key);
            if (provider is not null)
            {
                // Counts are awaited one segment at a time.
                total += await provider.CountAsync(key, cancellationToken).ConfigureAwait(false);
            }
        }

        // N0 adds group separators using the current culture before the digits are converted.
        return this.AjaxSuccess(string.Empty, new { total, display = total.ToString("N0").ToPersianDigits() });
    }

    /// <summary>
    /// Request bodies larger than 16 MiB are refused by RequestSizeLimit before this action runs.
    /// </summary>
    [HttpPost("send/upload")]
    [RequestSizeLimit(16 * 1024 * 1024)]
    public IActionResult Upload(IFormFile? file)
    {
        // A missing file and a zero-length file are rejected the same way.
        if (file is null || file.Length == 0)
        {
            return this.AjaxFailure("فایلی انتخاب نشده است.", 422);
        }

        // The using declaration disposes the stream when the action ends, so Read must finish with
        // it before the result is built.
        using var stream = file.OpenReadStream();
        // The file name is passed along with the stream, presumably so the reader can pick the
        // format; read errors come back as a failure result, not an exception.
        var parsed = SmsRecipientFileReader.Read(stream, file.FileName);
        if (parsed.IsFailure)
        {
            // The reader's own error message becomes the failure text, sent with status 422.
            return this.AjaxFailure(parsed.Error.Message, 422);
        }

        // In the response, rows is the row count, while preview carries every parsed row in raw
        // form.
        var value = parsed.Value;
        // All rows go back in the preview so the client can post them as fileRows when sending;
        // the sample holds only the first five, formatted for display.
        return this.AjaxSuccess($"{value.Rows.Count.ToString("N0").ToPersianDigits()} ردیف خوانده شد.", new
        {
            columns = value.Columns,
            rows = value.Rows.Count,
            ignored = value.Ignored,
            preview = value.Rows.Select(row => new
            {
                recipient = row.Recipient,
                parameters = row.Parameters.Select(parameter => new { name = parameter.Name, value = parameter.Text })
            }),
            sample = value.Rows.Take(5).Select(row => new
            {
                recipient = SmsDisplay.Phone(row.Recipient),
                parameters = row.Parameters.Select(parameter => parameter.Text)
            })
        });
    }
}
