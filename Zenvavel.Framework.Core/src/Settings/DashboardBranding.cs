namespace Zenvavel.Framework.Core.Settings;

/// <summary>A panel dashboard's texts; the templates take the user's and the site's names.</summary>
public sealed record DashboardBranding(
    string PageTitle,
    string Kicker,
    string GreetingTemplate,
    string DescriptionTemplate,
    string PrimaryActionText,
    string SecondaryActionText,
    string SectionTitle,
    string EmptyStateText,
    string LogoUrl);
