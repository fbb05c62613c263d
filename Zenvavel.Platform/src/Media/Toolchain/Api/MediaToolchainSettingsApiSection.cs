/*
 * Describes the media toolchain settings to the settings API and adds a self-test action. The
 * descriptor and action list set the section key, titles, ordering and permissions, with
 * admin.settings.manage used for both web and mobile access. ExecuteAsync handles the self-test id
 * itself and passes every other action id to the base class. For the self-test, it resolves the
 * diagnostics service from the supplied provider, runs it, and flattens the report into
 * dictionaries of plain values for the response.
 */
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Media;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Media.Toolchain.Api;

/// <summary>
/// Settings API section for the media toolchain (ffmpeg and ffprobe),
/// with one action that runs the toolchain self-test.
/// </summary>
internal sealed class MediaToolchainSettingsApiSection : SettingsApiSection<MediaToolchainSettings>
{
    /// <summary>
    /// Both the action descriptor and ExecuteAsync use this constant, so the advertised id and the
    /// handled id are the same string.
    /// </summary>
    private const string SelfTestId = "self-test";

    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key = "media-toolchain",
        Title = "ابزار پردازش ویدیو (ffmpeg)",
        Description = "مسیر ffmpeg روی این سرور. بدون آن، ویدیو پخش می\u200Cشود ولی نردبان کیفیت، پوستر و واترمارک سوخته ساخته نمی\u200Cشوند.",
        ReadPermission = "admin.settings.manage",
        WritePermission = "admin.settings.manage",
        Order = 45,
        Mobile = new MobileSettingsAccess
        {
            ReadPermission = "admin.settings.manage",
            WritePermission = "admin.settings.manage",
            ReadPermissionTitle = "دیدن تنظیمات ابزار پردازش ویدیو در اپ",
            WritePermissionTitle = "تغییر تنظیمات ابزار پردازش ویدیو از اپ",
            Icon = "ri-cpu-line",
            MenuTitle = "ابزار پردازش ویدیو",
            MenuOrder = 65
        }
    };

    /// <summary>
    /// The self-test is the only action this section advertises.
    /// </summary>
    public override IReadOnlyList<SettingsActionDescriptor> Actions { get; } =
    [
        new()
        {
            Id = SelfTestId,
            Title = "اجرای آزمون",
            Description = "دو ثانیه ویدیوی واقعی با H.264 و AAC رمزگذاری و بازخوانی می\u200Cشود.",
            Icon = "ri-play-circle-line",
            Permission = "admin.settings.manage",
            MobilePermission = "admin.settings.manage",
            Order = 0
        }
    ];

    public override async ValueTask<Result<SettingsActionResult>> ExecuteAsync(
        IServiceProvider services,
        string actionId,
        System.Text.Json.JsonElement input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The comparison ignores case, so "SELF-TEST" also runs the test.
        if (!string.Equals(actionId, SelfTestId, StringComparison.OrdinalIgnoreCase))
        {
            return await base.ExecuteAsync(services, actionId, input, cancellationToken).ConfigureAwait(false);
        }

        // GetService returns null instead of throwing when no diagnostics service is registered,
        // and that case becomes a failure result rather than an exception.
        var diagnostics = services.GetService<IMediaToolchainDiagnostics>();
        if (diagnostics is null)
        {
            return Result.Failure<SettingsActionResult>(new Error(
                "media.toolchain_diagnostics_unavailable",
                "سرویس آزمون ابزار پردازش ویدیو در دسترس نیست."));
        }

        var report = await diagnostics.RunAsync(cancellationToken).ConfigureAwait(false);

        // Each check becomes a dictionary with ordinal keys, and status is the enum member's name
        // in lower case.
        var checks = report.Checks.Select(check => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = check.Id,
            ["title"] = check.Title,
            ["status"] = check.Status.ToString().ToLowerInvariant(),
            ["message"] = check.Message,
            ["detail"] = check.Detail
        }).ToArray();

        // Elapsed time is rounded to one decimal, so 2.46 seconds is reported as 2.5.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["succeeded"] = report.Succeeded,
            ["elapsedSeconds"] = Math.Round(report.Elapsed.TotalSeconds, 1),
            ["checks"] = checks
        };

        // The result is a success even when the report failed; the outcome travels in the message
        // and the succeeded value.
        return Result.Success(new SettingsActionResult(
            report.Succeeded
                ? "همهٔ بررسی\u200cها موفق بود؛ این سرور می\u200cتواند ویدیو پردازش کند."
                : "آزمون کامل نشد. جزئیات هر مرحله در نتیجه آمده است.",
            values));
    }
}
