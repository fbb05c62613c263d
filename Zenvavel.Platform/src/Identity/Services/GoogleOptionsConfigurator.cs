using System;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Security.ExternalAuth;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Binds the Google handler's options from the credential cache. It reads no settings service,
/// no protector, no secret store, no database and no configuration section at configure time:
/// the refresher resolves those once per refresh and places the result here, so the pipeline
/// slot stays a synchronous value read.
/// </summary>
internal sealed class GoogleOptionsConfigurator : IConfigureNamedOptions<GoogleOptions>, IConfigureOptions<GoogleOptions>
{
    private readonly ExternalLoginCredentialCache cache;

    // Never empty: an empty ClientId or ClientSecret is rejected by the OAuth handler.
    internal const string UnconfiguredPlaceholder = "zenvavel-provider-not-configured";

    public GoogleOptionsConfigurator(ExternalLoginCredentialCache cache)
    {
        this.cache = cache;
    }

    public void Configure(string? name, GoogleOptions options)
    {
        System.ArgumentNullException.ThrowIfNull(options);

        // Named configuration for any other scheme is left untouched.
        if (!string.Equals(name, GoogleDefaults.AuthenticationScheme, System.StringComparison.Ordinal))
        {
            return;
        }

        var credential = cache.Current.Find(GoogleDefaults.AuthenticationScheme);
        // Blank values become the placeholder so the handler validates; sign-in is expected to
        // stay disabled by the state provider.
        options.ClientId = Coalesce(credential?.ClientId);
        options.ClientSecret = Coalesce(credential?.ClientSecret);
        options.SignInScheme = IdentityConstants.ExternalScheme;
        // Cleared first so repeated configuration of the same instance cannot duplicate scopes.
        options.Scope.Clear();
        options.Scope.Add("openid");
        options.Scope.Add("profile");
        options.Scope.Add("email");
        options.ClaimActions.MapJsonKey("urn:google:email_verified", "email_verified");
        options.SaveTokens = false;

        options.Events.OnRemoteFailure = context =>
        {
            // A local return path gets a sign-in failure marker; otherwise fall back to the login page.
            var returnPath = context.Properties?.RedirectUri;
            // Only single-slash local paths qualify; "//" and "/\" prefixes are refused because
            // browsers treat them as protocol-relative off-site URLs.
            var redirect = !string.IsNullOrEmpty(returnPath) && returnPath.StartsWith('/')
                && !returnPath.StartsWith("//", System.StringComparison.Ordinal)
                && !returnPath.StartsWith("/\\", System.StringComparison.Ordinal)
                ? Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(returnPath, "remoteError", "remote")
                : "/admin/account/login";

            // Marks the failure handled so the handler does not throw after the redirect is
            // written.
            context.HandleResponse();
            context.Response.Redirect(redirect);
            return System.Threading.Tasks.Task.CompletedTask;
        };
    }

    /// <summary>
    /// Unnamed configuration is treated as the Google scheme.
    /// </summary>
    public void Configure(GoogleOptions options)
    {
        Configure(GoogleDefaults.AuthenticationScheme, options);
    }

    private static string Coalesce(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? UnconfiguredPlaceholder : value;
    }
}
