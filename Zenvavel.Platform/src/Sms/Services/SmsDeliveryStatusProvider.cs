/*
 * Reports whether SMS sending is ready, optionally for one template code. It checks in order that
 * an enabled gateway exists, that the code is declared in the template registry, and that an
 * enabled mapping binds the code to one of those enabled gateways; the first check that fails
 * returns a Missing status with a message.
 */
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// Sms delivery readiness: is there an enabled gateway at all, and does the
/// requested template code resolve to one?
/// </summary>
internal sealed class SmsDeliveryStatusProvider(
    PlatformDbContext dbContext,
    ISmsTemplateRegistry templates,
    ILogger<SmsDeliveryStatusProvider> logger) : ISmsDeliveryStatusProvider
{
    public async Task<SmsDeliveryStatus> GetAsync(string? templateCode = null, CancellationToken cancellationToken = default)
    {
        try
        {
            List<Guid> gateways = await dbContext.Set<Domain.SmsProviderConfig>()
                .AsNoTracking()
                .Where(config => config.IsEnabled)
                .Select(config => config.Id)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            if (gateways.Count == 0)
            {
                return SmsDeliveryStatus.Missing("هیچ درگاه پیامکی فعالی تنظیم نشده است.");
            }

            // Without a template code, one enabled gateway is enough.
            if (string.IsNullOrWhiteSpace(templateCode))
            {
                return SmsDeliveryStatus.Configured;
            }

            if (templates.Find(templateCode) is null)
            {
                return SmsDeliveryStatus.Missing($"قالب «{templateCode}» در کد سایت اعلام نشده است.");
            }

            // The id list from the first query is used as a set filter, so a mapping on a disabled
            // gateway does not count.
            bool bound = await dbContext.Set<Domain.SmsTemplateMapping>()
                .AsNoTracking()
                .AnyAsync(
                    mapping => mapping.TemplateCode == templateCode
                        && mapping.IsEnabled
                        && gateways.Contains(mapping.ProviderConfigId),
                    cancellationToken).ConfigureAwait(false);
            return bound
                ? SmsDeliveryStatus.Configured
                : SmsDeliveryStatus.Missing($"شناسهٔ قالب «{templateCode}» در هیچ درگاه فعالی ثبت نشده است.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation is logged and reported as Missing rather than
            // thrown; cancellation still propagates.
            logger.LogWarning(ex, "The SMS readiness check for {Template} failed.", templateCode);
            return SmsDeliveryStatus.Missing("وضعیت درگاه پیامک خوانده نشد.");
        }
    }
}
