namespace Zenvavel.Framework.Core.Settings;

/// <summary>Where a settings document applies: to one site, or to the whole installation.</summary>
public enum SettingsScope
{
    Site,
    Tenant,
    Application,
    Platform,
    Framework,
    System,
    Global
}
