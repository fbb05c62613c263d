namespace Zenvavel.Framework.Core.Settings;

/// <summary>One option of a choice field.</summary>
public sealed record SettingsChoice(string Value, string Label);
