namespace Zenvavel.Framework.Core.Settings;

/// <summary>Where a settings document applies.</summary>
public enum SettingsScope
{
    /// <summary>Each site keeps its own document.</summary>
    Site,

    /// <summary>One document for the whole installation.</summary>
    Global
}
