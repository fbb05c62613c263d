using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Settings.Services;

/// <summary>
/// قرارداد نمایشی پنل مدیریت را از تنظیمات پلتفرم می‌سازد؛ Framework.Web به
/// تنظیمات پلتفرم وابسته نمی‌شود.
/// </summary>
internal sealed class AdminBrandingProvider(
    ISettingsService settings,
    IAssetUrlResolver assets) : IAdminBrandingProvider
{
    /// <summary>
    /// Built-in fallback images. Each contains a ':' module prefix, so Resolve sends them through
    /// assets.Url.
    /// </summary>
    private const string LogoAsset = "platform:images/brand/zenvavel-logo.png";
    private const string LogoLightAsset = "platform:images/brand/zenvavel-logo-light.png";
    private const string MarkAsset = "platform:images/brand/zenvavel-mark.png";
    private const string MarkLightAsset = "platform:images/brand/zenvavel-mark-light.png";
    private const string AuthCoverAsset = "platform:images/auth/zenvavel-auth-cover.webp";

    /// <summary>
    /// Makes two settings reads per call and builds a new result each time.
    /// </summary>
    public async Task<AdminBranding> GetAsync(
        CancellationToken cancellationToken = default)
    {
        SiteSettings site = await settings.GetAsync<SiteSettings>(cancellationToken)
            .ConfigureAwait(false);
        PanelUiSettings ui =
            await settings.GetAsync<PanelUiSettings>(cancellationToken).ConfigureAwait(false);
        // Short aliases for the shell and auth sections used several times below.
        PanelShellSettings shell = ui.Shell;
        AuthShellSettings auth = ui.Auth;

        // The auth cover is chosen in this order: the panel auth value, then the site-wide cover
        // setting, then the built-in cover asset.
        var native = new AdminUiBranding(
            new PanelShellBranding(
                Resolve(shell.LogoUrl, LogoAsset),
                Resolve(shell.LogoLightUrl, LogoLightAsset),
                Resolve(shell.MarkUrl, MarkAsset),
                Resolve(shell.MarkLightUrl, MarkLightAsset),
                shell.SearchPlaceholder,
                shell.SiteLinkText,
                shell.QuickMenuTitle,
                shell.QuickMenuAllText),
            new AuthShellBranding(
                Resolve(auth.MainLogoUrl, LogoAsset),
                Resolve(
                    auth.CoverImageUrl ?? site.AdminAuthCoverImageUrl,
                    AuthCoverAsset),
                Resolve(auth.CoverLogoUrl, LogoLightAsset),
                auth.CoverTitle,
                auth.CoverDescription,
                auth.CoverBadgeOne,
                auth.CoverBadgeTwo,
                auth.CoverBadgeThree),
            new LoginPageBranding(
                ui.Login.PageTitle,
                ui.Login.Kicker,
                ui.Login.Title,
                ui.Login.Description,
                ui.Login.UserNameLabel,
                ui.Login.UserNamePlaceholder,
                ui.Login.ForgotPasswordText,
                ui.Login.PasswordLabel,
                ui.Login.PasswordPlaceholder,
                ui.Login.RememberMeText,
                ui.Login.SecureNoteText,
                ui.Login.SubmitText,
                ui.Login.OtpButtonText,
                ui.Login.RegisterPrompt,
                ui.Login.RegisterLinkText),
            new RegistrationPageBranding(
                ui.Registration.PageTitle,
                ui.Registration.Kicker,
                ui.Registration.Title,
                ui.Registration.Description,
                ui.Registration.FirstNameLabel,
                ui.Registration.FirstNamePlaceholder,
                ui.Registration.LastNameLabel,
                ui.Registration.LastNamePlaceholder,
                ui.Registration.MobileLabel,
                ui.Registration.MobilePlaceholder,
                ui.Registration.NationalCodeLabel,
                ui.Registration.NationalCodePlaceholder,
                ui.Registration.EmailLabel,
                ui.Registration.EmailPlaceholder,
                ui.Registration.PasswordLabel,
                ui.Registration.PasswordPlaceholder,
                ui.Registration.ConfirmPasswordLabel,
                ui.Registration.ConfirmPasswordPlaceholder,
                ui.Registration.TermsText,
                ui.Registration.SubmitText,
                ui.Registration.LoginPrompt,
                ui.Registration.LoginLinkText),
            new PasswordRecoveryPageBranding(
                ui.PasswordRecovery.PageTitle,
                ui.PasswordRecovery.Kicker,
                ui.PasswordRecovery.Title,
                ui.PasswordRecovery.Description,
                ui.PasswordRecovery.EmailLabel,
                ui.PasswordRecovery.EmailPlaceholder,
                ui.PasswordRecovery.SubmitText,
                ui.PasswordRecovery.LoginPrompt,
                ui.PasswordRecovery.LoginLinkText),
            MapDashboard(ui.AdminDashboard),
            MapDashboard(ui.MemberDashboard));

        // site.LogoUrl is passed as stored, not through Resolve. The cover is resolved with the
        // same expression as inside native, so both copies agree.
        return new AdminBranding(
            site.SiteName,
            site.LogoUrl,
            Resolve(auth.CoverImageUrl ?? site.AdminAuthCoverImageUrl, AuthCoverAsset),
            Copyright(shell.CopyrightText, site.CopyrightText),
            native);
    }

    /// <summary>
    /// Used for both the admin and member dashboards. A missing or unusable logo falls back to the
    /// light logo asset.
    /// </summary>
    private DashboardBranding MapDashboard(DashboardPageSettings value) =>
        new(
            value.PageTitle,
            value.Kicker,
            value.GreetingTemplate,
            value.DescriptionTemplate,
            value.PrimaryActionText,
            value.SecondaryActionText,
            value.SectionTitle,
            value.EmptyStateText,
            Resolve(value.LogoUrl, LogoLightAsset));

    private static string Copyright(string? panelValue, string siteValue)
    {
        string value = string.IsNullOrWhiteSpace(panelValue) ? siteValue : panelValue;
        const string LegacyDefault = "© {year} پوشش. تمامی حقوق محفوظ است.";

        // Only an ordinal, exact match with LegacyDefault is replaced by the {year}/{site}
        // template. Any other text, including near variants, is returned unchanged.
        return string.Equals(value, LegacyDefault, StringComparison.Ordinal)
            ? "© {year} {site}. تمامی حقوق محفوظ است."
            : value;
    }

    // مقدار ناشناخته به پیش‌فرض برمی‌گردد؛ مسیر بدون پیشوند ماژول،
    // نشانی خام است.
    private string Resolve(string? value, string fallback)
    {
        // Surrounding whitespace is trimmed before the lookup. For example, " platform:x " is
        // checked as "platform:x".
        var resolved = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        if (!ModuleAssets.TryResolve(resolved, out _))
        {
            // The fallback is not itself checked by TryResolve.
            resolved = fallback;
        }

        // A value containing ':' is treated as a module asset key. Anything else goes to RawUrl.
        return resolved.Contains(':', StringComparison.Ordinal)
            ? assets.Url(resolved)
            : assets.RawUrl(resolved);
    }
}
