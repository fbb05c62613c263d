/*
 * Describes the SMS settings section for the admin API and its mobile app view. The section has a
 * read and write permission pair and a mobile permission pair. It offers one action, "test-send",
 * which takes a destination number and optional text. ExecuteAsync handles only that action and
 * passes any other action id to the base section. For a test send it reads the input, resolves the
 * SMS service from the given provider and sends one message at once. It then reports the gateway's
 * message id and status. The provider at the end exposes the section to whatever collects settings
 * sections.
 */
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms.Api;

/// <summary>
/// «تنظیمات» بخش پیامک درگاه. کلید درگاه‌ها اینجا نیست.
/// </summary>
internal sealed class SmsSettingsApiSection : SettingsApiSection<SmsSettings>
{
    /// <inheritdoc />
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key = "sms",
        Title = "پیامک",
        Description = "سقف ارسال، ساعات سکوت، نگهداری تاریخچه و رفتار پیش‌فرض درگاه‌ها. کلید درگاه‌ها اینجا نیست.",
        ReadPermission = "sms.settings.manage",
        WritePermission = "sms.settings.manage",
        Order = 50,
        Mobile = new MobileSettingsAccess
        {
            ReadPermission = "admin.mobile.settings.sms.view",
            WritePermission = "admin.mobile.settings.sms.manage",
            ReadPermissionTitle = "دیدن تنظیمات پیامک در اپ",
            WritePermissionTitle = "تغییر تنظیمات پیامک از اپ",
            Icon = "ri-message-2-line",
            MenuTitle = "پیامک",
            MenuOrder = 70,
        },
    };

    /// <inheritdoc />
    public override IReadOnlyList<SettingsActionDescriptor> Actions { get; } =
    [
        new()
        {
            Id = "test-send",
            Title = "ارسال پیامک آزمایشی",
            Description = "یک پیامک واقعی از طریق درگاه پیش‌فرض فرستاده می‌شود و هزینه دارد.",
            Icon = "ri-send-plane-line",
            Permission = "sms.send",
            MobilePermission = "admin.mobile.settings.sms.test",
            ConfirmMessage = "یک پیامک واقعی فرستاده می‌شود و از اعتبار سایت کم می‌کند. ادامه می‌دهید؟",
            Order = 0,
            Fields =
            [
                new()
                {
                    Name = "to",
                    Label = "شمارهٔ مقصد",
                    Kind = "phone",
                    Required = true,
                    MaxLength = 20,
                    Placeholder = "۰۹۱۲۳۴۵۶۷۸۹",
                    Help = "پیامک آزمایشی فقط به همین شماره فرستاده می‌شود.",
                },
                new()
                {
                    Name = "text",
                    Label = "متن پیام",
                    Kind = "multilineText",
                    MaxLength = 200,
                    Rows = 3,
                    Help = "خالی بگذارید تا متن پیش‌فرض آزمایشی فرستاده شود.",
                },
            ],
        },
    ];

    /// <inheritdoc />
    public override async ValueTask<Result<SettingsActionResult>> ExecuteAsync(
        IServiceProvider services,
        string actionId,
        System.Text.Json.JsonElement input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Action ids are compared ignoring case, so "Test-Send" runs the test send; any other id
        // is handled by the base class.
        if (!string.Equals(actionId, "test-send", StringComparison.OrdinalIgnoreCase))
        {
            return await base.ExecuteAsync(services, actionId, input, cancellationToken).ConfigureAwait(false);
        }

        // The recipient is required; when it cannot be read from the input, the action fails
        // before any service is resolved.
        if (!SettingsActionInput.TryReadString(input, "to", out var recipient))
        {
            return Result.Failure<SettingsActionResult>(
                new Error("sms.recipient_missing", "شمارهٔ مقصد را وارد کنید."));
        }

        // The SMS service is looked up from the provider passed in. When it is absent the action
        // returns a failure result instead of throwing.
        if (services.GetService(typeof(ISmsService)) is not ISmsService sms)
        {
            return Result.Failure<SettingsActionResult>(
                new Error("sms.service_unavailable", "سرویس پیامک در دسترس نیست."));
        }

        // When no text can be read from the input, a fixed default test message is sent instead.
        var text = SettingsActionInput.TryReadString(input, "text", out var typed)
            ? typed
            : "پیام آزمایشی از پنل مدیریت نمونه.";

        // The message goes to the single typed number with normal priority, and BypassSuppression
        // is set for this test send.
        var sent = await sms.SendNowAsync(
            new SmsSendRequest
            {
                Recipients = [recipient],
                Text = text,
                Priority = SmsPriority.Normal,
                BypassSuppression = true,
            },
            cancellationToken).ConfigureAwait(false);

        // A failed send returns the SMS service's own error unchanged.
        if (sent.IsFailure)
        {
            return Result.Failure<SettingsActionResult>(sent.Error);
        }

        // The gateway id is added to the message only when it is non-empty; null or "" gives the
        // plain confirmation. The data dictionary still carries it either way, with status
        // converted to its enum name.
        var providerMessageId = sent.Value.ProviderMessageId;
        return Result.Success(new SettingsActionResult(
            providerMessageId is { Length: > 0 }
                ? $"پیامک آزمایشی فرستاده شد. شناسهٔ درگاه: {providerMessageId}"
                : "پیامک آزمایشی فرستاده شد.",
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["messageId"] = sent.Value.MessageId,
                ["status"] = sent.Value.Status.ToString(),
                ["providerMessageId"] = sent.Value.ProviderMessageId,
            }));
    }
}

/// <summary>
/// Supplies the SMS settings section to the settings API.
/// </summary>
internal sealed class SmsApiSectionProvider : IApiSettingsSectionProvider
{
    public IEnumerable<IApiSettingsSection> GetSections()
    {
        // Each enumeration yields a new section instance.
        yield return new SmsSettingsApiSection();
    }
}
