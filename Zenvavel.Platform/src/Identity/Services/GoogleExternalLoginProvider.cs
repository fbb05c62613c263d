/*
 * Supplies one descriptor for Google sign-in: its scheme, localized display and button text,
 * styling classes, callback path, console link and allowed authorization origin.
 */
using Zenvavel.Framework.Core.Security.ExternalAuth;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Declares the Google sign-in provider to the platform.
/// </summary>
internal sealed class GoogleExternalLoginProvider : IExternalLoginProvider
{
    public System.Collections.Generic.IEnumerable<ExternalLoginProviderDescriptor> GetExternalLoginProviders()
    {
        return
        [
            new ExternalLoginProviderDescriptor
            {
                // This must equal GoogleDefaults.AuthenticationScheme, "Google", because the
                // options configurator and resetter key on that constant.
                Scheme = "Google",
                DisplayName = "گوگل",
                RegistrationSource = "google",
                ButtonText = "ادامه با حساب گوگل",
                MarkText = "G",
                ButtonCssClass = "zenvavel-google-button",
                MarkCssClass = "zenvavel-google-mark",
                CallbackPath = "/signin-google",
                ConsoleUrl = "https://console.cloud.google.com/apis/credentials",
                AuthorizationOrigins = ["https://accounts.google.com"],
                Order = 10,
            },
        ];
    }
}
