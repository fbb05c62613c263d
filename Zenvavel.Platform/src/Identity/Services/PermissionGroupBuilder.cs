/*
 * Turns the permission catalog into checkbox groups: one group per category, in the order
 * catalog.ByCategory() yields them, each listing its permissions sorted by display name ignoring
 * case and marked checked when its name is in selectedNames.
 */
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Features.Identity.Models;

namespace Zenvavel.Platform.Features.Identity.Services;

internal static class PermissionGroupBuilder
{
    public static IReadOnlyList<PermissionGroup> Build(
        IPermissionCatalog catalog,
        ISet<string> selectedNames)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(selectedNames);

        var groups = new List<PermissionGroup>();
        groups.AddRange(catalog.ByCategory()
            .Select(group =>
            {
                var category = group.Key;
                var checkItems = new List<PermissionCheckItem>();
                // The checked test uses selectedNames' own comparer, so whether case matters there
                // depends on how the caller built the set.
                checkItems.AddRange(group
                    .OrderBy(definition => definition.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .Select(definition => new PermissionCheckItem(
                        definition.Name,
                        definition.DisplayName,
                        selectedNames.Contains(definition.Name))));

                return new PermissionGroup(category, checkItems);
            }));

        return groups;
    }
}
