/*
 * Exposes the email settings to the settings API and the mobile app, and adds one test-send action
 * that mails a fixed message to an address the caller supplies. ExecuteAsync handles only that
 * action id and hands every other id to the base class. For test-send it reads the to field,
 * checks its shape, resolves IEmailSender from the provider it is given, and turns the sender's
 * Result into a message for the caller. Web reads and writes need admin.notifications.manage,
 * while the app uses its own mobile read and write permissions.
 */
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Notifications.Api;

internal sealed class EmailSettingsApiSection : SettingsApiSection<EmailSettings>
{
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key = "email",
        Title = "ایمیل (SMTP)",
        Description = "میزبان، پورت و حساب ارسال ایمیل سایت. گذرواژه در تنظیمات امن سرور نگهداری می‌شود، نه اینجا.",
        ReadPermission = "admin.notifications.manage",
        WritePermission = "admin.notifications.manage",
        Order = 40,
        Mobile = new MobileSettingsAccess
        {
            ReadPermission = "admin.mobile.settings.email.view",
            WritePermission = "admin.mobile.settings.email.manage",
            ReadPermissionTitle = "دیدن تنظیمات ایمیل در اپ",
            WritePermissionTitle = "تغییر تنظیمات ایمیل از اپ",
            Icon = "ri-mail-send-line",
            MenuTitle = "ایمیل (SMTP)",
            MenuOrder = 60
        }
    };

    public override IReadOnlyList<SettingsActionDescriptor> Actions { get; } =
    [
        new SettingsActionDescriptor
        {
            Id = "test-send",
            Title = "ارسال ایمیل آزمایشی",
            Description = "یک ایمیل واقعی با همین تنظیمات فرستاده می‌شود.",
            Icon = "ri-send-plane-line",
            Permission = "admin.notifications.manage",
            // تنظیمات ایمیل حتی اگر در اپ دیده نشود، «ارسال تست»ش به‌عنوان
            // قابلیتی جدا و دقیق در دسترس است.
            MobilePermission = "admin.mobile.settings.email.test",
            Order = 0,
            Fields =
            [
                new SettingsField
                {
                    // ExecuteAsync reads exactly this field name. Renaming it here alone would
                    // make every test-send call fail with email.recipient_invalid.
                    Name = "to",
                    Label = "ارسال به",
                    Kind = "email",
                    Required = true,
                    MaxLength = 256,
                    Placeholder = "name@example.com",
                    Help = "ایمیل آزمایشی فقط به همین نشانی فرستاده می‌شود."
                }
            ]
        }
    ];

    public override async ValueTask<Result<SettingsActionResult>> ExecuteAsync(
        IServiceProvider services,
        string actionId,
        System.Text.Json.JsonElement input,
        CancellationToken cancellationToken = default)
    {
        // A null provider throws before the action id is looked at.
        ArgumentNullException.ThrowIfNull(services);

        // The match ignores case, so TEST-SEND also runs the test. Any other id is passed to the
        // base implementation, and its result is returned unchanged.
        if (!string.Equals(actionId, "test-send", StringComparison.OrdinalIgnoreCase))
        {
            return await base.ExecuteAsync(services, actionId, input, cancellationToken).ConfigureAwait(false);
        }

        // Whether TryReadString returns false or the address fails the shape check, the caller
        // gets the same email.recipient_invalid error.
        if (!SettingsActionInput.TryReadString(input, "to", out string to) || !MailAddressLooksValid(to))
        {
            return Result.Failure<SettingsActionResult>(
                new Error("email.recipient_invalid", "نشانی ایمیل مقصد معتبر نیست."));
        }

        // GetService returns null when no sender is registered. That becomes the
        // email.sender_unavailable error instead of an exception.
        IEmailSender? sender = services.GetService<IEmailSender>();
        if (sender is null)
        {
            return Result.Failure<SettingsActionResult>(
                new Error("email.sender_unavailable", "سرویس ارسال ایمیل در دسترس نیست."));
        }

        // The message carries both an HTML body and a plain-text body, and goes only to the single
        // checked address.
        Result sent = await sender.SendAsync(
            new EmailMessage(new[] { to }, "پیام آزمایشی پوشش", "<p dir=\"rtl\">این یک ایمیل آزمایشی از پنل مدیریت است. اگر آن را دریافت کرده‌اید، تنظیمات SMTP سایت درست کار می‌کند.</p>")
            {
                TextBody = "این یک ایمیل آزمایشی از پنل مدیریت است. اگر آن را دریافت کرده‌اید، تنظیمات SMTP سایت درست کار می‌کند."
            },
            cancellationToken).ConfigureAwait(false);

        // A failure passes the sender's own Error through unchanged. Success returns a message
        // that echoes the address.
        return sent.IsFailure
            ? Result.Failure<SettingsActionResult>(sent.Error)
            : Result.Success(new SettingsActionResult($"ایمیل آزمایشی به «{to}» فرستاده شد."));
    }

    // یک «@» تنها که طرفین آن ناتهی و دامنه یک نقطه داشته باشد و هیچ فاصله‌ای
    // در نشانی نباشد؛ نیازی به اعتبارسنجی کامل RFC نیست.
    private static bool MailAddressLooksValid(string value)
    {
        int at = value.IndexOf('@', StringComparison.Ordinal);
        return at > 0
            && at < value.Length - 1
            && value.IndexOf('@', at + 1) < 0
            && value.AsSpan(at + 1).Contains('.')
            && !value.Any(char.IsWhiteSpace);
    }
}
