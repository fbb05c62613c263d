/*
 * Registers the identity feature's services with the host. Permission, menu, workflow, form,
 * external-login and confirmation-channel providers are always added. If the "zenvavel" connection
 * string is blank, a deny-all permission checker is registered and the method returns. Otherwise
 * it adds ASP.NET Core Identity with Entity Framework stores, Google sign-in, cookie and token
 * settings, two-factor enforcement, OTP, registration confirmation and admin services. Two static
 * helpers supply the shared short-lived cookie settings and the claim carryover used when the
 * security stamp validator rebuilds a principal.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Forms;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Security;
using Zenvavel.Platform.Features.Identity.Services;
using Zenvavel.Platform.Features.Identity.Api;
using Zenvavel.Platform.Features.Identity.Workflow;

namespace Zenvavel.Platform.Features.Identity;

/// <summary>
/// Wires the identity feature into the host.
/// </summary>
internal sealed class IdentityRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        var services = zenvavel.Services;

        services.AddSingleton<IPermissionProvider, IdentityPermissionProvider>();
        services.AddSingleton<IAdminMenuProvider, IdentityAdminMenuProvider>();
        services.AddPanelMenu<IdentityPanelMenuProvider>();

        services.AddSingleton<IWorkflowActivityProvider, IdentityWorkflowActivityProvider>();
        services.AddSingleton<IWorkflowKindProvider, RegistrationWorkflowProvider>();
        services.AddSingleton<IProvisionedFormProvider, SignUpFormProvider>();

        services.AddExternalLoginProvider<GoogleExternalLoginProvider>();
        services.AddRegistrationConfirmationChannels<PlatformRegistrationConfirmationChannels>();

        // A null, empty or whitespace-only string counts as no database. TryAdd keeps any checker
        // registered earlier. The early return means none of the Identity, cookie, two-factor, OTP
        // or admin registrations below exist in that mode.
        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            // No database, so nothing in this module can honestly answer a permission question.
            services.TryAddScoped<IPermissionChecker, DenyAllPermissionChecker>();
            return;
        }

        services.AddMemoryCache();
        // The Zenvavel TOTP provider is registered under the default authenticator provider name
        // after AddDefaultTokenProviders. Because a later AddTokenProvider overwrites the same
        // ProviderMap entry, it replaces the built-in authenticator provider. The recovery code
        // provider gets its own name.
        services.AddIdentity<AppUser, AppRole>(IdentityOptionsSetup.Configure)
            .AddEntityFrameworkStores<PlatformDbContext>()
            .AddDefaultTokenProviders()
            .AddTokenProvider<ZenvavelTotpTokenProvider>(TokenOptions.DefaultAuthenticatorProvider)
            .AddTokenProvider<ZenvavelRecoveryCodeTokenProvider>("ZenvavelRecoveryCode");
        // This adds to Identity's default user validator rather than replacing it. UserManager
        // runs every registered IUserValidator.
        services.AddScoped<IUserValidator<AppUser>, OptionalEmailUserValidator>();

        services.AddSingleton<ExternalLoginCredentialCache>();
        services.AddSingleton<IExternalLoginOptionsCacheResetter, GoogleOptionsCacheResetter>();
        services.AddSingleton<IConfigureOptions<GoogleOptions>, GoogleOptionsConfigurator>();
        services.AddScoped<IExternalLoginStateProvider, ExternalLoginStateProvider>();
        services.AddScoped<ExternalLoginCredentialRefresher>();
        services.AddScoped<ExternalAuthenticationService>();
        services.AddScoped<MemberProfileService>();
        services.AddScoped<MemberRoleService>();

        // The "Google" scheme gets no inline settings, so its options depend on other
        // configuration such as the GoogleOptionsConfigurator registration above.
        services.AddAuthentication()
            .AddGoogle("Google", _ => { });

        // The main sign-in cookie lasts eight hours and is reissued by sliding expiration once
        // more than half that window has passed on a request. The Secure flag is forced only
        // outside Development, so local plain HTTP still works.
        services.ConfigureApplicationCookie(options =>
        {
            options.LoginPath = "/admin/account/login";
            options.LogoutPath = "/admin/account/logout";
            options.AccessDeniedPath = "/admin/account/access-denied";
            options.ExpireTimeSpan = TimeSpan.FromHours(8);
            options.SlidingExpiration = true;
            options.Cookie.Name = "zenvavel.auth";
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
            options.Cookie.Path = "/";
            options.Cookie.SecurePolicy = zenvavel.Environment.IsDevelopment()
                ? CookieSecurePolicy.SameAsRequest
                : CookieSecurePolicy.Always;
        });

        // The external-login cookie and the pending two-factor cookie share
        // ConfigureTransientCookie's settings, each under its own cookie name.
        services.Configure<CookieAuthenticationOptions>(IdentityConstants.ExternalScheme, options =>
            ConfigureTransientCookie(options, "zenvavel.external", zenvavel.Environment.IsDevelopment()));
        services.Configure<CookieAuthenticationOptions>(IdentityConstants.TwoFactorUserIdScheme, options =>
            ConfigureTransientCookie(options, "zenvavel.two-factor.pending", zenvavel.Environment.IsDevelopment()));

        // Every 30 minutes the security stamp is rechecked and the principal is rebuilt from the
        // store. The refresh hook lets the rebuilt principal keep the sign-in assurance claims
        // from the old one.
        services.Configure<SecurityStampValidatorOptions>(options =>
        {
            options.ValidationInterval = TimeSpan.FromMinutes(30);
            options.OnRefreshingPrincipal = PreserveSignInAssuranceAsync;
        });

        // PostConfigure runs after the "Bearer" scheme's other configuration, so any
        // OnTokenValidated handler set there is captured and chained. That handler runs first, and
        // ApiTokenAssurance runs only if the handler left no failure. When no handler exists,
        // ApiTokenAssurance always runs.
        services.PostConfigure<JwtBearerOptions>("Bearer", options =>
        {
            var existingValidation = options.Events.OnTokenValidated;
            options.Events.OnTokenValidated = async context =>
            {
                if (existingValidation is not null)
                {
                    await existingValidation(context).ConfigureAwait(false);
                    if (context.Result?.Failure is not null)
                    {
                        return;
                    }
                }

                await ApiTokenAssurance.ValidateAsync(context).ConfigureAwait(false);
            };
        });

        services.AddSingleton<TotpSecretProtector>();
        services.AddScoped<TotpCredentialStore>();
        services.AddScoped<IUserTwoFactorManager, UserTwoFactorManager>();
        services.AddScoped<ITwoFactorSignInCoordinator, TwoFactorSignInCoordinator>();
        services.AddScoped<ILoginSuccessRecorder, LoginSuccessRecorder>();
        services.AddScoped<ApiRefreshTokenService>();
        services.AddScoped<ApiTokenFactory>();
        services.AddScoped<IApiSessionIssuer, ApiSessionIssuer>();

        services.AddScoped<TwoFactorPanelAccessGate>();
        services.AddScoped<TwoFactorEnforcementFilter>();
        // AddService adds the filter by type, so each request resolves the scoped
        // TwoFactorEnforcementFilter from its own container. The filter then applies globally to
        // every MVC action.
        services.Configure<MvcOptions>(options =>
        {
            options.Filters.AddService<TwoFactorEnforcementFilter>();
        });

        // Being a plain AddSingleton, this is the handler the authorization middleware resolves,
        // so it handles challenge and forbid outcomes in place of the default one.
        services.AddSingleton<IAuthorizationMiddlewareResultHandler, TwoFactorAuthorizationResultHandler>();

        services.AddSingleton<PermissionCacheSignal>();

        // Unlike the no-database path, this uses AddScoped, so it is added even if a checker
        // already exists. Single-service resolution returns the last registration.
        services.AddScoped<IPermissionChecker, PermissionChecker>();
        // TryAdd keeps any site role resolver registered earlier.
        services.TryAddSingleton<ISiteRoleResolver, InstallationRoleResolver>();

        services.AddScoped<IUserDirectory, UserDirectory>();
        services.AddScoped<IRoleDirectory, RoleDirectory>();
        services.AddScoped<ISmsRecipientDirectory, SmsRecipientDirectory>();
        services.AddScoped<IOneTimeCodeService, OneTimeCodeService>();
        services.AddScoped<OtpChallengePurgeJob>();
        services.AddSingleton<RegistrationSignInGrantProtector>();
        services.AddScoped<OtpActivity>();
        services.AddScoped<RegisterActivity>();
        services.AddScoped<SignInActivity>();

        services.AddScoped<RegistrationConfirmationService>();
        services.AddScoped<SelfRegistrationService>();
        services.AddRegistrationConfirmationSender<EmailRegistrationConfirmationSender>();
        services.AddRegistrationConfirmationSender<SmsLinkRegistrationConfirmationSender>();
        services.AddRegistrationConfirmationSender<SmsCodeRegistrationConfirmationSender>();
        services.AddScoped<RegistrationConfirmationPurgeJob>();

        // SignInManager asks IUserConfirmation whether an account is confirmed when confirmed
        // accounts are required. This registration ties that check to registration confirmation.
        services.AddScoped<IUserConfirmation<AppUser>, RegistrationUserConfirmation>();

        services.AddSingleton<IRecurringJobProvider, IdentityRecurringJobs>();

        services.AddScoped<ISmsAudienceProvider, IdentitySmsAudienceProvider>();

        services.AddScoped<PermissionSyncService>();
        services.AddScoped<SuperAdminSeeder>();
        services.AddScoped<UserAdminService>();
        services.AddScoped<RoleAdminService>();
        services.AddScoped<RolePanelAccessService>();

        // The host starts this initializer at startup, and it is registered only when a database
        // is configured.
        services.AddHostedService<PlatformInitializerHostedService>();
    }

    /// <summary>Shared settings for the short-lived external sign-in and pending two-factor cookies.</summary>
    private static void ConfigureTransientCookie(CookieAuthenticationOptions options, string name, bool isDevelopment)
    {
        // These cookies expire five minutes after issue regardless of activity. IsEssential lets
        // them be written even when a cookie consent policy has not been accepted, which the main
        // sign-in cookie does not set.
        options.ExpireTimeSpan = TimeSpan.FromMinutes(5);
        options.SlidingExpiration = false;
        options.Cookie.Name = name;
        options.Cookie.HttpOnly = true;
        options.Cookie.IsEssential = true;
        options.Cookie.SameSite = SameSiteMode.Lax;
        options.Cookie.Path = "/";
        options.Cookie.SecurePolicy = isDevelopment
            ? CookieSecurePolicy.SameAsRequest
            : CookieSecurePolicy.Always;
    }

    /// <summary>Copies the authentication method, sign-in channel and primary authentication time claims
    /// from the current principal onto the principal rebuilt by the security stamp validator.</summary>
    private static Task PreserveSignInAssuranceAsync(SecurityStampRefreshingPrincipalContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Nothing is copied when the current principal is missing or the rebuilt principal has no
        // ClaimsIdentity.
        if (context.CurrentPrincipal is not ClaimsPrincipal current || context.NewPrincipal?.Identity is not ClaimsIdentity rebuilt)
        {
            return Task.CompletedTask;
        }

        // A claim of these four types is copied only when the rebuilt principal lacks that exact
        // type and value pair. For example, if the old principal had amr "pwd" and "mfa" and the
        // new one only "pwd", just "mfa" is added.
        foreach (var type in new[]
        {
            "amr",
            ClaimTypes.AuthenticationMethod,
            "zenvavel:login_channel",
            "zenvavel:primary_authenticated_on"
        })
        {
            foreach (var claim in current.FindAll(type))
            {
                if (!context.NewPrincipal.HasClaim(claim.Type, claim.Value))
                {
                    rebuilt.AddClaim(claim);
                }
            }
        }

        return Task.CompletedTask;
    }
}
