/*
 * Exposes maintenance mode as a settings section for both the admin API and the mobile app. The
 * section carries a descriptor, a web permission and a separate mobile permission pair, and two
 * actions. WriteAsync hands the payload to the base settings write and then stamps the change
 * through MaintenanceSwitchService. ExecuteAsync resolves that service first and then sends the
 * "set-mode" and "regenerate-token" ids to private helpers, which turn the service results into
 * SettingsActionResult values. MaintenanceApiSectionProvider is how the section is offered to the
 * settings system.
 */
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Maintenance.Services;

namespace Zenvavel.Platform.Features.Maintenance.Api;

/// <summary>
/// بخش «حالت تعمیرات» تنظیمات اپ موبایل (<see cref="SettingsApiSection{TOptions}"/>) که وضعیت را
/// با <see cref="MaintenanceSwitchService"/> می‌خواند و تغییر می‌دهد.
/// <para>پس از نوشتن موفق تنظیمات، <see cref="MaintenanceSwitchService.StampAsync"/> صدا زده می‌شود
/// تا تغییر بی‌درنگ دیده شود.</para>
/// </summary>
internal sealed class MaintenanceSettingsApiSection : SettingsApiSection<MaintenanceSettings>
{
    /// <summary>
    /// The web side uses admin.maintenance.manage for both reading and writing, while mobile splits
    /// access into view and manage permissions.
    /// </summary>
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key = "maintenance",
        Title = "حالت تعمیرات",
        Description = "خارج کردن سایت از دسترس بازدیدکنندگان، متن صفحه‌ای که می‌بینند، و استثناهایی که همچنان سایت را می‌بینند.",
        ReadPermission = "admin.maintenance.manage",
        WritePermission = "admin.maintenance.manage",
        Order = 5,
        // مجوز موبایل بخش باید با مجوزهای مسیر اپ (/api/mobile/maintenance) یکی باشد.
        Mobile = new MobileSettingsAccess
        {
            ReadPermission = "admin.mobile.maintenance.view",
            WritePermission = "admin.mobile.maintenance.manage",
            ReadPermissionTitle = "دیدن وضعیت حالت تعمیرات در اپ",
            WritePermissionTitle = "روشن و خاموش کردن حالت تعمیرات از اپ",
            Icon = "ri-tools-line",
            MenuTitle = "حالت تعمیرات",
            MenuOrder = 5
        }
    };

    /// <summary>
    /// These ids must match the cases in ExecuteAsync; any other id goes to the base
    /// implementation. Both actions set RefreshesValues, and regenerate-token is also marked
    /// Destructive.
    /// </summary>
    public override IReadOnlyList<SettingsActionDescriptor> Actions { get; } = new[]
    {
        new SettingsActionDescriptor
        {
            Id = "set-mode",
            Title = "تغییر وضعیت سایت",
            Description = "سایت را در حالت تعمیرات یا «به‌زودی» بگذار، یا به حالت عادی برگردان.",
            Icon = "ri-shut-down-line",
            Permission = "admin.maintenance.manage",
            MobilePermission = "admin.mobile.maintenance.manage",
            ConfirmMessage = "وضعیت سرویس‌دهی سایت برای همهٔ بازدیدکنندگان تغییر می‌کند. مطمئنید؟",
            RefreshesValues = true,
            Order = 0,
            Fields = new[]
            {
                new SettingsField
                {
                    // Choice values are the enum member names taken from ToString(), for example
                    // "ComingSoon", and these are the strings TryReadMode parses back.
                    Name = "mode",
                    Label = "وضعیت سایت",
                    Kind = "choice",
                    Required = true,
                    Default = MaintenanceMode.Off.ToString(),
                    Options = new[]
                    {
                        new SettingsChoice(MaintenanceMode.Off.ToString(), "در دسترس"),
                        new SettingsChoice(MaintenanceMode.Maintenance.ToString(), "در حال تعمیر"),
                        new SettingsChoice(MaintenanceMode.ComingSoon.ToString(), "به‌زودی")
                    }
                }
            }
        },
        new SettingsActionDescriptor
        {
            Id = "regenerate-token",
            Title = "ساخت لینک پیش‌نمایش تازه",
            Description = "لینک‌های پیش‌نمایش قبلی از کار می‌افتند.",
            Icon = "ri-refresh-line",
            Permission = "admin.maintenance.manage",
            MobilePermission = "admin.mobile.maintenance.manage",
            Destructive = true,
            ConfirmMessage = "هر لینک پیش‌نمایشی که تا الان به کسی داده‌اید از کار می‌افتد. ادامه می‌دهید؟",
            RefreshesValues = true,
            Order = 10
        }
    };

    public override async ValueTask<Result> WriteAsync(
        IServiceProvider services,
        System.Text.Json.JsonElement payload,
        CancellationToken cancellationToken = default)
    {
        // The null check throws before the base write runs, so a null provider never reaches
        // storage.
        ArgumentNullException.ThrowIfNull(services);

        var result = await base.WriteAsync(services, payload, cancellationToken).ConfigureAwait(false);

        // If the base write fails, its result is returned unchanged and no stamp happens.
        if (result.IsFailure)
        {
            return result;
        }

        // حالت جدید باید همان لحظه دیده شود.
        if (services.GetService<MaintenanceSwitchService>() is { } switches)
        {
            // The stamp runs only when MaintenanceSwitchService is registered. Without it the
            // write still succeeds, just without the stamp.
            await switches.StampAsync(cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    public override async ValueTask<Result<SettingsActionResult>> ExecuteAsync(
        IServiceProvider services,
        string actionId,
        System.Text.Json.JsonElement input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);

        // This check runs before dispatch, so when the service is not registered every action id
        // fails with maintenance.unavailable, including ids the base would have handled.
        if (services.GetService<MaintenanceSwitchService>() is not { } switches)
        {
            return Result.Failure<SettingsActionResult>(new Error(
                "maintenance.unavailable", "سرویس حالت تعمیرات در دسترس نیست."));
        }

        // Only ids this section does not recognize reach base.ExecuteAsync.
        return actionId switch
        {
            "set-mode" => await SetModeAsync(switches, input, cancellationToken).ConfigureAwait(false),
            "regenerate-token" => await RegenerateAsync(switches, cancellationToken).ConfigureAwait(false),
            _ => await base.ExecuteAsync(services, actionId, input, cancellationToken).ConfigureAwait(false)
        };
    }

    private static async ValueTask<Result<SettingsActionResult>> SetModeAsync(
        MaintenanceSwitchService switches,
        System.Text.Json.JsonElement input,
        CancellationToken cancellationToken)
    {
        // Invalid input returns maintenance.mode_invalid without calling the switch service.
        if (!TryReadMode(input, out var mode))
        {
            return Result.Failure<SettingsActionResult>(new Error(
                "maintenance.mode_invalid",
                "وضعیت درخواستی معتبر نیست؛ یکی از «Off»، «Maintenance» یا «ComingSoon» را بفرستید."));
        }

        // The source label "mobile" is passed to the service; MobileMaintenanceApiController
        // passes "mobile-topbar" for the same operation.
        var changed = await switches.SetModeAsync(mode, "mobile", cancellationToken).ConfigureAwait(false);

        if (changed.IsFailure)
        {
            return Result.Failure<SettingsActionResult>(changed.Error);
        }

        var state = changed.Value;
        // When the mode is Off the message is a fixed text; any other mode builds the message from
        // state.ModeLabel. The data dictionary carries mode, modeLabel and isHoldingNow with
        // ordinal key comparison.
        return Result.Success(new SettingsActionResult(
            mode == MaintenanceMode.Off
                ? "سایت از حالت تعمیرات خارج شد و برای همه در دسترس است."
                : $"سایت در حالت «{state.ModeLabel}» قرار گرفت.",
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["mode"] = state.Mode,
                ["modeLabel"] = state.ModeLabel,
                ["isHoldingNow"] = state.IsHoldingNow
            }));
    }

    private static async ValueTask<Result<SettingsActionResult>> RegenerateAsync(
        MaintenanceSwitchService switches,
        CancellationToken cancellationToken)
    {
        var regenerated = await switches.RegenerateTokenAsync("mobile", cancellationToken).ConfigureAwait(false);

        // On success the result has no values dictionary (null) and contains only the confirmation
        // message.
        return regenerated.IsFailure
            ? Result.Failure<SettingsActionResult>(regenerated.Error)
            : Result.Success(new SettingsActionResult(
                "لینک پیش‌نمایش جدید ساخته شد؛ لینک‌های قبلی دیگر کار نمی‌کنند.", null));
    }

    /// <summary>
    /// Succeeds only for a JSON object whose "mode" property is a string. The match ignores case,
    /// so {"mode":"maintenance"} yields Maintenance, and mode is left as Off on every failure path.
    /// </summary>
    private static bool TryReadMode(System.Text.Json.JsonElement input, out MaintenanceMode mode)
    {
        mode = MaintenanceMode.Off;

        if (input.ValueKind != System.Text.Json.JsonValueKind.Object
            || !input.TryGetProperty("mode", out var value)
            || value.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return false;
        }

        // Enum.TryParse also accepts numeric strings such as "99" and produces the matching
        // integer value. IsDefined then rejects any number that is not a declared member.
        return Enum.TryParse(value.GetString(), ignoreCase: true, out mode)
            && Enum.IsDefined(mode);
    }
}

/// <summary>بخش تنظیمات حالت تعمیرات را عرضه می‌کند.</summary>
internal sealed class MaintenanceApiSectionProvider : IApiSettingsSectionProvider
{
    /// <summary>
    /// Each enumeration creates a new section instance.
    /// </summary>
    public IEnumerable<IApiSettingsSection> GetSections()
    {
        yield return new MaintenanceSettingsApiSection();
    }
}
