using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Scheduling;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// Владеет расписанием задач SMS-подсистемы: очистка истории и опрос
/// доставки. The SMS subsystem's job schedules — purge and delivery polling.
/// </summary>
public sealed class SmsJobScheduler
{
    /// <summary>Идентификатор повторяющейся задачи очистки истории. Id of the recurring purge job.</summary>
    public const string PurgeJobId = "sms.history.purge";

    /// <summary>Идентификатор повторяющейся задачи опроса доставки. Id of the recurring delivery job.</summary>
    public const string DeliveryJobId = "sms.delivery.poll";

    private readonly IJobService _jobs;
    private readonly ILogger<SmsJobScheduler> _logger;

    public SmsJobScheduler(IJobService jobs, ILogger<SmsJobScheduler> logger)
    {
        _jobs = jobs;
        _logger = logger;
    }

    /// <summary>
    /// Приводит расписание в соответствие с настройками: включает (или снимает)
    /// каждую задачу. Brings the schedule in line with the settings.
    /// </summary>
    public void Apply(SmsSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ApplyPurge(settings);
        ApplyDeliveryPolling(settings);
    }

    private void ApplyPurge(SmsSettings settings)
    {
        // Disabling removes any existing recurring job, so turning the setting off also clears a
        // job registered on an earlier start.
        if (!settings.PurgeEnabled)
        {
            _jobs.RemoveRecurringIfExists(PurgeJobId);
            return;
        }

        // Missed runs are not replayed, so downtime never causes a burst of purges on restart.
        _jobs.AddOrUpdateRecurring<SmsHistoryPurgeJob>(PurgeJobId,
            CronExpressions.Daily(settings.PurgeHour, settings.PurgeMinute),
            new RecurringJobSettings { Queue = "low", RunMissedOccurrence = false });

        _logger.LogInformation(
            "SMS history purge scheduled at {Hour:00}:{Minute:00} (retention {Days} days).",
            settings.PurgeHour, settings.PurgeMinute, settings.RetentionDays);
    }

    private void ApplyDeliveryPolling(SmsSettings settings)
    {
        if (!settings.DeliveryTrackingEnabled)
        {
            _jobs.RemoveRecurringIfExists(DeliveryJobId);
            return;
        }

        // Values outside 5..1440 are pulled to the nearest bound, so a zero or negative setting
        // still yields a job every 5 minutes rather than an invalid schedule.
        var minutes = Math.Clamp(settings.DeliveryPollMinutes, 5, 24 * 60);  // 5 минут — разумный нижний предел, 24 часа верхний.
        // Intervals of an hour or more become whole hours with the remainder dropped: 90 minutes
        // runs every 1 hour, 150 every 2 hours, and the 1440 ceiling gives every 24 hours.
        var cron = minutes < 60
            ? CronExpressions.MinuteInterval(minutes)
            : CronExpressions.HourInterval(minutes / 60, 0);

        _jobs.AddOrUpdateRecurring<SmsDeliveryPollJob>(DeliveryJobId, cron,
            new RecurringJobSettings { Queue = "low", RunMissedOccurrence = false });

        _logger.LogInformation(
            "SMS delivery polling scheduled every {Minutes} minute(s) over a {Hours}-hour window.",
            minutes, settings.DeliveryPollWindowHours);
    }
}

/// <summary>
/// Приводит расписание в порядок при старте приложения — единожды. Применять
/// настройки нужно после запуска, а не во время построения графа сервисов.
/// Applies the schedules once the app is up, not while the service graph is built.
/// </summary>
internal sealed class SmsJobSchedulerHostedService : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SmsJobSchedulerHostedService> _logger;

    public SmsJobSchedulerHostedService(IServiceScopeFactory scopeFactory,
        ILogger<SmsJobSchedulerHostedService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Any failure is logged and swallowed so a settings or scheduling error never stops the
        // host from starting; the previous schedules then stay as they were.
        try
        {
            // A scope is created because the settings service and scheduler are resolved here from
            // a singleton-lifetime hosted service.
            using var scope = _scopeFactory.CreateScope();
            // Cancellation is not passed through, so a slow startup token cannot abort the
            // settings read halfway.
            var settings = await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                .GetAsync<SmsSettings>(CancellationToken.None).ConfigureAwait(false);
            scope.ServiceProvider.GetRequiredService<SmsJobScheduler>().Apply(settings);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The SMS job schedules could not be applied at startup.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
