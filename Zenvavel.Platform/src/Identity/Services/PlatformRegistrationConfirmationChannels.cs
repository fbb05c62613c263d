using Zenvavel.Framework.Core.Security.Registration;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The three ways a new account can be confirmed.
///
/// Declared here rather than in the framework because the contact channel is the lever
/// behind it: sign-in is blocked until the owner proves the contact, and if the ways
/// of proving could outlive the contact the policy could not be enforced.
/// </summary>
internal sealed class PlatformRegistrationConfirmationChannels : IRegistrationConfirmationChannelProvider
{
    public IEnumerable<RegistrationConfirmationChannelDescriptor> GetRegistrationConfirmationChannels()
    {
        return
        [
            new RegistrationConfirmationChannelDescriptor
            {
                // The key is the stored identifier of the channel; renaming it detaches sites that
                // already selected it.
                Key = "email",
                DisplayName = "پیوند تأیید با ایمیل",
                Description = "یک پیوند یک‌بارمصرف به ایمیل کاربر فرستاده می‌شود. با انتخاب این روش، ثبت ایمیل در فرم ثبت‌نام اجباری می‌شود.",
                Proof = RegistrationConfirmationProof.Link,
                Contact = RegistrationContactChannel.Email,
                Icon = "bi-envelope-check",
                Order = 10,
                SetupUrl = "/admin/settings/email",
                SetupLinkText = "تنظیمات ایمیل",
            },
            new RegistrationConfirmationChannelDescriptor
            {
                Key = "sms-link",
                DisplayName = "پیوند تأیید با پیامک",
                Description = "همان پیوند یک‌بارمصرف، این بار با پیامک. برای کاربرانی که ایمیل ندارند مناسب‌تر است، اما هر ثبت‌نام یک پیامک هزینه دارد.",
                Proof = RegistrationConfirmationProof.Link,
                Contact = RegistrationContactChannel.Mobile,
                Icon = "bi-link-45deg",
                Order = 20,
                SetupUrl = "/admin/sms/templates/auth.register.link",
                SetupLinkText = "نگاشت قالب پیامک",
            },
            new RegistrationConfirmationChannelDescriptor
            {
                Key = "sms-code",
                DisplayName = "کد تأیید با پیامک",
                Description = "یک کد کوتاه پیامک می‌شود و کاربر آن را در همان صفحه وارد می‌کند. کاربر از سایت خارج نمی‌شود، اما کد عمر بسیار کوتاهی دارد.",
                Proof = RegistrationConfirmationProof.Code,
                Contact = RegistrationContactChannel.Mobile,
                Icon = "bi-123",
                Order = 30,
                SetupUrl = "/admin/sms/templates/auth.register.code",
                SetupLinkText = "نگاشت قالب پیامک",
            },
        ];
    }
}
