namespace Zenvavel.Framework.Core.Settings;

/// <summary>
/// A settings document: a class of public properties, stored and read whole through
/// <see cref="ISettingsService"/>. A new instance holds the defaults.
/// </summary>
public interface ISettings
{
    /// <summary>The module that owns the document: the name of the assembly its class lives in.</summary>
    string Owner => GetType().Assembly.GetName().Name ?? string.Empty;
}
