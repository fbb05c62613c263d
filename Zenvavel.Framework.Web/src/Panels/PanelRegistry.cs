/*
 * Gathers panel definitions from every provider once, at construction. Each definition is
 * validated against naming, URL and permission rules, then normalized by trimming its fields. The
 * panels are sorted and checked for duplicate ids and areas. They are then frozen into two
 * case-insensitive lookups, one by id and one by MVC area. Any invalid or duplicate definition
 * throws from the constructor, so a registry only exists with a complete, consistent panel set.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Web.Panels;

/// <summary>Immutable lookup table and dispatcher for panel definitions.</summary>
internal sealed class PanelRegistry : IPanelRegistry
{
    private readonly FrozenDictionary<string, PanelDescriptor> _byId;
    private readonly FrozenDictionary<string, PanelDescriptor> _byArea;

    /// <summary>Initializes a new instance of the <see cref="PanelRegistry"/> class.</summary>
    public PanelRegistry(
        IEnumerable<IPanelProvider> providers,
        IPermissionCatalog permissions)
    {
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(permissions);

        // Ties in Order are broken by ordinal id, so All has the same order whatever order the
        // providers are enumerated in.
        var panels = providers
            .SelectMany(provider => provider.GetPanels())
            .Select(panel => Validate(panel, permissions))
            .OrderBy(panel => panel.Order)
            .ThenBy(panel => panel.Id, StringComparer.Ordinal)
            .ToList();
        // These checks run before the frozen dictionaries are built, which would otherwise fail on
        // a duplicate key with a less specific error. Their case-insensitive grouping matches the
        // dictionaries, so areas "Admin" and "admin" collide.
        ThrowOnDuplicate(panels, panel => panel.Id, "panel id");
        ThrowOnDuplicate(panels, panel => panel.Area, "panel area");

        All = panels.AsReadOnly();
        _byId = panels.ToFrozenDictionary(panel => panel.Id, StringComparer.OrdinalIgnoreCase);
        _byArea = panels.ToFrozenDictionary(panel => panel.Area, StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public IReadOnlyList<PanelDescriptor> All { get; }

    /// <inheritdoc />
    public PanelDescriptor? Find(string panelId) =>
        string.IsNullOrWhiteSpace(panelId) ? null : _byId.GetValueOrDefault(panelId);

    /// <inheritdoc />
    public PanelDescriptor? FindByArea(string area) =>
        string.IsNullOrWhiteSpace(area) ? null : _byArea.GetValueOrDefault(area);

    private static PanelDescriptor Validate(PanelDescriptor panel, IPermissionCatalog permissions)
    {
        ArgumentNullException.ThrowIfNull(panel);
        // The id is checked before trimming; since IsValidId admits no whitespace, the later Trim
        // cannot change a valid id.
        if (!IsValidId(panel.Id))
        {
            throw new InvalidOperationException(
                $"Panel id '{panel.Id}' is invalid. Use lowercase ASCII letters, digits, and hyphens.");
        }

        if (string.IsNullOrWhiteSpace(panel.Area))
        {
            throw new InvalidOperationException($"Panel '{panel.Id}' must declare an MVC area.");
        }

        if (string.IsNullOrWhiteSpace(panel.DisplayName))
        {
            throw new InvalidOperationException($"Panel '{panel.Id}' must declare a display name.");
        }

        if (!IsLocalAbsolutePath(panel.HomeUrl))
        {
            throw new InvalidOperationException($"Panel '{panel.Id}' home URL must be a local absolute path.");
        }

        // A blank permission becomes null, meaning the panel has no access permission; otherwise
        // the trimmed name must exist in the catalog.
        var accessPermission = string.IsNullOrWhiteSpace(panel.AccessPermission)
            ? null
            : panel.AccessPermission.Trim();

        if (accessPermission is not null
            && permissions.Find(accessPermission) is null)
        {
            throw new InvalidOperationException(
                $"Panel '{panel.Id}' declares the access permission '{accessPermission}', which no " +
                "IPermissionProvider declares.");
        }

        // Returns a normalized copy rather than the provider's instance; a blank MenuLabel falls
        // back to a fixed default label.
        return panel with
        {
            Id = panel.Id.Trim(),
            Area = panel.Area.Trim(),
            DisplayName = panel.DisplayName.Trim(),
            HomeUrl = panel.HomeUrl.Trim(),
            AccessPermission = accessPermission,
            MenuLabel = string.IsNullOrWhiteSpace(panel.MenuLabel)
                ? "منو" : panel.MenuLabel.Trim()
        };
    }

    private static void ThrowOnDuplicate(
        IEnumerable<PanelDescriptor> panels,
        Func<PanelDescriptor, string> keySelector,
        string keyName)
    {
        // Only the first duplicate group found is reported.
        var duplicate = panels
            .GroupBy(keySelector, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException(
                $"Duplicate {keyName} '{duplicate.Key}'. Panel definitions must be unique.");
        }
    }

    /// <summary>
    /// "site-admin" passes; "2fa" fails because the first character must be a lowercase letter,
    /// "Admin" fails on the uppercase letter, and anything over 64 characters fails.
    /// </summary>
    private static bool IsValidId(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= 64
        && value[0] is >= 'a' and <= 'z'
        && value.All(character =>
            character is >= 'a' and <= 'z'
            or >= '0' and <= '9'
            or '-');

    /// <summary>
    /// "/" and "/admin" pass; "//host" and "/\host" fail on the second character, and any carriage
    /// return or line feed anywhere fails.
    /// </summary>
    private static bool IsLocalAbsolutePath(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value[0] == '/'
        && (value.Length == 1 || (value[1] != '/' && value[1] != '\\'))
        && !value.Contains('\r')
        && !value.Contains('\n');
}
