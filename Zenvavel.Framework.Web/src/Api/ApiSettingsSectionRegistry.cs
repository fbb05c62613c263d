/*
 * Collects the settings sections of all providers once, on first access, and serves both the
 * ordered descriptor list and the case-insensitive key lookup from that single build.
 */
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Framework.Web.Api;

/// <summary>The settings sections every <see cref="IApiSettingsSectionProvider"/> contributes, keyed case-insensitively; the first of a key wins.</summary>
internal sealed class ApiSettingsSectionRegistry : IApiSettingsSectionRegistry
{
    private readonly Lazy<(IReadOnlyList<ApiSettingsSectionDescriptor> All, Dictionary<string, IApiSettingsSection> ByKey)> _sections;

    public ApiSettingsSectionRegistry(IEnumerable<IApiSettingsSectionProvider> providers)
    {
        _sections = new(() =>
        {
            var byKey = new Dictionary<string, IApiSettingsSection>(StringComparer.OrdinalIgnoreCase);
            foreach (var section in providers.SelectMany(provider => provider.GetSections()))
            {
                // TryAdd keeps the first section seen for a key, so a later provider's "Theme"
                // cannot replace an earlier "theme".
                byKey.TryAdd(section.Descriptor.Key, section);
            }

            IReadOnlyList<ApiSettingsSectionDescriptor> all =
                [.. byKey.Values.Select(section => section.Descriptor).OrderBy(descriptor => descriptor.Order).ThenBy(descriptor => descriptor.Key, StringComparer.OrdinalIgnoreCase)];
            return (all, byKey);
        });
    }

    public IReadOnlyList<ApiSettingsSectionDescriptor> All => _sections.Value.All;

    /// <summary>
    /// A blank key gives null without building the sections; other keys are trimmed, so " theme "
    /// finds "Theme".
    /// </summary>
    public IApiSettingsSection? Find(string key) =>
        string.IsNullOrWhiteSpace(key) ? null : _sections.Value.ByKey.GetValueOrDefault(key.Trim());
}
