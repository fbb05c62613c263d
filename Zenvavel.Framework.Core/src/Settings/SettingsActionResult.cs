namespace Zenvavel.Framework.Core.Settings;

/// <summary>What a settings action reports back: a message and, optionally, values keyed by field name.</summary>
public sealed record SettingsActionResult(string Message, IReadOnlyDictionary<string, object?>? Data = null);
