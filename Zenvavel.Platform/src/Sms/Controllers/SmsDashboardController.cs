/*
 * Builds the admin SMS dashboard. Index loads the SMS settings, gateway configs, mapped template
 * codes, history stats and recent messages one awaited call at a time, then assembles them into a
 * SmsDashboardModel. BuildWarnings turns the settings, gateway and template-mapping state into
 * setup warnings. Each warning carries a severity, a message, a link and a link label. Every
 * request needs the sms.view permission, while sms.send only sets the model's CanSend flag.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;
using Zenvavel.Platform.Features.Sms.Models;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Platform.Features.Sms.Controllers;

/// <summary>
/// All routes sit under admin/sms in the Admin area, and the class-level permission applies to
/// every action.
/// </summary>
[Area("Admin")]
[Route("admin/sms")]
[RequirePermission("sms.view")]
public sealed class SmsDashboardController : Controller
{
    private readonly SmsHistoryQueryService history;
    private readonly SmsProviderConfigService gateways;
    private readonly ISmsProviderRegistry registry;
    private readonly ISmsTemplateRegistry templates;
    private readonly SmsTemplateMappingService mappings;
    private readonly ISettingsService settings;
    private readonly IPermissionChecker permissions;
    private readonly PlatformDbContext dbContext;

    public SmsDashboardController(SmsHistoryQueryService history, SmsProviderConfigService gateways, ISmsProviderRegistry registry, ISmsTemplateRegistry templates, SmsTemplateMappingService mappings, ISettingsService settings, IPermissionChecker permissions, PlatformDbContext dbContext)
    {
        this.history = history;
        this.gateways = gateways;
        this.registry = registry;
        this.templates = templates;
        this.mappings = mappings;
        this.settings = settings;
        this.permissions = permissions;
        this.dbContext = dbContext;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        // The settings feed only BuildWarnings; the model does not carry them directly.
        var options = await settings.GetAsync<SmsSettings>(cancellationToken).ConfigureAwait(false);

        var configs = await gateways.ListAsync(cancellationToken).ConfigureAwait(false);

        // The mapped codes are read with Contains for the per-template count and with Count for
        // the warnings.
        var mapped = await mappings.ListMappedCodesAsync(cancellationToken).ConfigureAwait(false);

        var stats = await history.GetDashboardStatsAsync(cancellationToken).ConfigureAwait(false);

        var recent = await history.GetRecentAsync(10, cancellationToken).ConfigureAwait(false);

        // The map of gateway id to name covers every stored config and is read without change
        // tracking, then handed to the model as GatewayNames.
        var gatewayNames = await dbContext.Set<SmsProviderConfig>()
            .AsNoTracking()
            .Select(config => new { config.Id, config.Name })
            .ToDictionaryAsync(entry => entry.Id, entry => entry.Name, cancellationToken)
            .ConfigureAwait(false);

        // MappedTemplateCount counts only declared templates whose code is in the mapped set. With
        // five declared templates and mapped codes for three of them plus one unknown code, it is
        // 3.
        var model = new SmsDashboardModel
        {
            Stats = stats,
            Recent = recent,
            GatewayNames = gatewayNames,
            DeclaredTemplateCount = templates.All.Count,
            MappedTemplateCount = templates.All.Count(template => mapped.Contains(template.Code)),
            CanSend = await permissions.IsGrantedAsync("sms.send", cancellationToken).ConfigureAwait(false),
        };

        // When the registry has no provider for ProviderId, the title falls back to the raw
        // provider id, credit lookup is reported as unsupported, and the last flag is false.
        model.Gateways = [.. configs.Select(config =>
        {
            var descriptor = registry.Find(config.ProviderId)?.Descriptor;

            return new SmsGatewayCredit(config.Id, config.Name, descriptor?.Title ?? config.ProviderId, config.IsEnabled, config.IsDefault, config.LastCredit, config.LastCreditUtc, descriptor?.Supports(SmsProviderCapabilities.CreditLookup) ?? false, descriptor is not null);
        })];

        // The raw number of mapped codes is passed here, not MappedTemplateCount.
        model.Warnings = BuildWarnings(options, configs, templates.All.Count, mapped.Count);

        return View(model);
    }

    /// <summary>
    /// Warnings are added in a fixed order of enable state, gateways, connection tests and template
    /// mapping. Each group adds at most one entry, so the list holds zero to four warnings.
    /// </summary>
    private static IReadOnlyList<SmsSetupWarning> BuildWarnings(SmsSettings options, IReadOnlyList<SmsProviderConfig> configs, int declaredTemplates, int mappedTemplates)
    {
        var warnings = new List<SmsSetupWarning>();

        // A disabled switch wins over test mode, which is checked only while sending is enabled.
        if (!options.IsEnabled)
        {
            warnings.Add(new SmsSetupWarning("danger", "ارسال پیامک در تنظیمات خاموش است؛ هیچ پیامی ارسال نمی‌شود.", "/admin/sms/settings", "تنظیمات پیامک"));
        }
        else if (options.TestMode)
        {
            // Test mode only records intended sends.
            warnings.Add(new SmsSetupWarning("warning", "حالت آزمایشی روشن است: پیام‌ها در تاریخچه ثبت می‌شوند ولی چیزی برای کسی ارسال نمی‌شود.", "/admin/sms/settings", "خاموش کردن"));
        }

        // Only the first matching case is reported: no configs, then none enabled, then no enabled
        // default.
        if (configs.Count == 0)
        {
            warnings.Add(new SmsSetupWarning("danger", "هیچ درگاهی تعریف نشده است.", "/admin/sms/providers/create?provider=smsir", "افزودن درگاه"));
        }
        else if (!configs.Any(config => config.IsEnabled))
        {
            warnings.Add(new SmsSetupWarning("danger", "همهٔ درگاه‌ها غیرفعال‌اند.", "/admin/sms/providers", "درگاه‌ها"));
        }
        else if (!configs.Any(config => config.IsDefault && config.IsEnabled))
        {
            warnings.Add(new SmsSetupWarning("warning", "هیچ درگاه فعالی به‌عنوان پیش‌فرض علامت نخورده است؛ پیام‌هایی که درگاه مشخصی ندارند به ترتیب اولویت ارسال می‌شوند.", "/admin/sms/providers", "درگاه‌ها"));
        }

        var enabled = configs.Where(config => config.IsEnabled).ToList();

        if (enabled.Count > 0)
        {
            // A null result, meaning never tested, counts the same as a failed test. Three enabled
            // gateways with true, false and null give a count of 2.
            var untested = enabled.Where(config => config.LastTestSucceeded != true).ToList();

            if (untested.Count > 0)
            {
                warnings.Add(new SmsSetupWarning("info", $"اتصال {untested.Count} درگاه فعال هنوز تأیید نشده است. تست اتصال پیامکی ارسال نمی‌کند و اعتباری خرج نمی‌شود.", "/admin/sms/providers", "تست اتصال"));
            }
        }

        // With four declared templates, zero mapped gives the danger warning and one mapped gives
        // an info warning for 3. With zero declared, neither branch adds anything.
        if (declaredTemplates > 0 && mappedTemplates == 0)
        {
            // Templates cannot be sent until at least one id is supplied.
            warnings.Add(new SmsSetupWarning("danger", "برای هیچ قالبی شناسهٔ قالب درگاه ثبت نشده است؛ تا وقتی این کار انجام نشود هیچ پیام قالبی ارسال نمی‌شود.", "/admin/sms/templates", "نگاشت قالب‌ها"));
        }
        else if (mappedTemplates < declaredTemplates)
        {
            // When mapped codes equal or outnumber declared templates, no template warning is
            // added.
            warnings.Add(new SmsSetupWarning("info", $"{declaredTemplates - mappedTemplates} قالب هنوز به هیچ درگاهی نگاشت نشده است.", "/admin/sms/templates", "قالب‌ها"));
        }

        return warnings;
    }
}
