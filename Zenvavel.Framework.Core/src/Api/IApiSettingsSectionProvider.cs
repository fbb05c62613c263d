/*
 * Yields settings sections, each pairing a descriptor with read, write and action handlers.
 */
namespace Zenvavel.Framework.Core.Api;

/// <summary>Contributes settings sections.</summary>
public interface IApiSettingsSectionProvider
{
    IEnumerable<IApiSettingsSection> GetSections();
}
