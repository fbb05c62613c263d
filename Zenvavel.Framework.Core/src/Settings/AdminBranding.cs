namespace Zenvavel.Framework.Core.Settings;

/// <summary>The site's identity as the admin and member panels show it, with every panel text resolved.</summary>
public sealed record AdminBranding(
    string SiteName,
    string? LogoUrl,
    string AuthCoverImageUrl,
    string CopyrightText,
    AdminUiBranding Ui);

/// <summary>The panel texts and images, per screen.</summary>
public sealed record AdminUiBranding(
    PanelShellBranding Shell,
    AuthShellBranding Auth,
    LoginPageBranding Login,
    RegistrationPageBranding Registration,
    PasswordRecoveryPageBranding PasswordRecovery,
    DashboardBranding AdminDashboard,
    DashboardBranding MemberDashboard);

/// <summary>The panel frame: logos, marks and the header texts.</summary>
public sealed record PanelShellBranding(
    string LogoUrl,
    string LogoLightUrl,
    string MarkUrl,
    string MarkLightUrl,
    string SearchPlaceholder,
    string SiteLinkText,
    string QuickMenuTitle,
    string QuickMenuAllText);

/// <summary>The frame of the sign-in, registration and recovery pages.</summary>
public sealed record AuthShellBranding(
    string MainLogoUrl,
    string CoverImageUrl,
    string CoverLogoUrl,
    string CoverTitle,
    string CoverDescription,
    string CoverBadgeOne,
    string CoverBadgeTwo,
    string CoverBadgeThree);

/// <summary>The sign-in page texts.</summary>
public sealed record LoginPageBranding(
    string PageTitle,
    string Kicker,
    string Title,
    string Description,
    string UserNameLabel,
    string UserNamePlaceholder,
    string ForgotPasswordText,
    string PasswordLabel,
    string PasswordPlaceholder,
    string RememberMeText,
    string SecureNoteText,
    string SubmitText,
    string OtpButtonText,
    string RegisterPrompt,
    string RegisterLinkText);

/// <summary>The registration page texts.</summary>
public sealed record RegistrationPageBranding(
    string PageTitle,
    string Kicker,
    string Title,
    string Description,
    string FirstNameLabel,
    string FirstNamePlaceholder,
    string LastNameLabel,
    string LastNamePlaceholder,
    string MobileLabel,
    string MobilePlaceholder,
    string NationalCodeLabel,
    string NationalCodePlaceholder,
    string EmailLabel,
    string EmailPlaceholder,
    string PasswordLabel,
    string PasswordPlaceholder,
    string ConfirmPasswordLabel,
    string ConfirmPasswordPlaceholder,
    string TermsText,
    string SubmitText,
    string LoginPrompt,
    string LoginLinkText);

/// <summary>The password recovery page texts.</summary>
public sealed record PasswordRecoveryPageBranding(
    string PageTitle,
    string Kicker,
    string Title,
    string Description,
    string EmailLabel,
    string EmailPlaceholder,
    string SubmitText,
    string LoginPrompt,
    string LoginLinkText);
