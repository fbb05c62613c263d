namespace Zenvavel.Framework.Core.Settings;

/// <summary>
/// A settings document: a class of public properties, stored and read whole through
/// <see cref="ISettingsService"/>. A new instance holds the defaults.
/// </summary>
public interface ISettings;
