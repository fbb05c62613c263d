/*
 * Indexes the mobile screens that all registered providers return, for lookup by key and for
 * building menus. The constructor flattens every provider's screens and runs the per-screen checks
 * in Validate and RequirePermission. It then rejects a repeated key or a section that two screens
 * describe differently. Once every screen has passed, it freezes the key index for Find and builds
 * the ordered All and Sections lists. Any failure throws InvalidOperationException from the
 * constructor, so a registry object exists only if every screen passed every check.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;

using Zenvavel.Framework.Core.Mobile;

namespace Zenvavel.Framework.Web.Mobile;

/// <summary>
/// The screens every module offers, indexed by key, with their sections in menu order. Built once
/// from the registered <see cref="IMobileScreenProvider"/> instances.
///
/// A duplicate key, a section described differently by two of its screens, a descriptor with
/// no permission, or a screen implementing none of the screen interfaces is a startup error:
/// each of those is a bug in a module, and the dispatcher's own index must never be allowed to
/// paper over one by silently preferring whichever screen listed first.
/// </summary>
public sealed partial class MobileScreenRegistry : IMobileScreenRegistry
{
    /// <summary>
    /// Keys are compared ignoring case, so Find("Orders") returns the screen registered as
    /// "orders". Validate has already forced every stored key to be lowercase.
    /// </summary>
    private readonly FrozenDictionary<string, IMobileScreen> _screens;

    /// <summary>Indexes the given screens. Throws while the host is wiring itself.</summary>
    public MobileScreenRegistry(IEnumerable<IMobileScreenProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        var byKey = new Dictionary<string, IMobileScreen>(StringComparer.OrdinalIgnoreCase);
        // Maps each section id to its descriptor and a screen that named it. The conflict message
        // uses that screen to point at a module.
        var sections = new Dictionary<string, (MobileScreenSection Section, IMobileScreen First)>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var screen in providers.SelectMany(provider => provider.GetScreens()))
        {
            var descriptor = screen.Descriptor;
            var origin = screen.GetType().FullName;

            // Runs before the duplicate check, so a malformed descriptor is reported as malformed
            // rather than as a clash. A key that fails the pattern never enters byKey.
            Validate(screen, descriptor, origin!);

            if (byKey.TryGetValue(descriptor.Key, out var previous))
            {
                throw new InvalidOperationException(
                    $"Two modules declare the mobile screen '{descriptor.Key}': " +
                    $"{previous.GetType().FullName} and {origin}. Screen keys must be unique — " +
                    "one of them has to be renamed.");
            }

            // The first screen to name a section id sets its description. Every later screen with
            // that id, matched ignoring case, must compare equal to it under the section type's
            // inequality operator.
            if (sections.TryGetValue(descriptor.Section.Id, out var existing) &&
                existing.Section != descriptor.Section)
            {
                throw new InvalidOperationException(
                    $"The mobile menu section '{descriptor.Section.Id}' is described differently by " +
                    $"{existing.First.GetType().FullName} and {origin}. Every screen naming a section " +
                    "must declare it identically.");
            }

            byKey[descriptor.Key] = screen;
            // This entry is overwritten on every accepted screen. The screen named in a later
            // conflict message is therefore the most recently accepted screen for that section,
            // not necessarily the first one.
            sections[descriptor.Section.Id] = (descriptor.Section, screen);
        }

        _screens = byKey.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

        // Ordered by section order, then section id, then the screen's menu order, then key. For
        // example, two screens in a section with order 1 and menu orders 2 and 1 come out menu
        // order 1 first. A screen in a section with order 0 comes before both.
        All =
        [
            .. byKey.Values
                .Select(screen => screen.Descriptor)
                .OrderBy(descriptor => descriptor.Section.Order)
                .ThenBy(descriptor => descriptor.Section.Id, StringComparer.Ordinal)
                .ThenBy(descriptor => descriptor.MenuOrder)
                .ThenBy(descriptor => descriptor.Key, StringComparer.Ordinal)
        ];

        // Holds only sections that at least one screen named, so no empty section is ever listed.
        // Ties on Order fall back to ordinal id order.
        Sections =
        [
            .. sections.Values
                .Select(entry => entry.Section)
                .OrderBy(section => section.Order)
                .ThenBy(section => section.Id, StringComparer.Ordinal)
        ];
    }

    /// <inheritdoc />
    public IReadOnlyList<MobileScreenDescriptor> All { get; }

    /// <inheritdoc />
    public IReadOnlyList<MobileScreenSection> Sections { get; }

    /// <inheritdoc />
    public IMobileScreen? Find(string key) =>
        string.IsNullOrWhiteSpace(key) ? null : _screens.GetValueOrDefault(key);

    private static void Validate(IMobileScreen screen, MobileScreenDescriptor descriptor, string origin)
    {
        // The key is both an API path segment and the app's own route parameter, so it must be
        // a single url-safe segment.
        if (!KeyPattern().IsMatch(descriptor.Key ?? string.Empty))
        {
            throw new InvalidOperationException(
                origin + " declares the mobile screen key '" + descriptor.Key + "', " +
                "which is not a single url-safe path segment. Keys match [a-z0-9][a-z0-9._-]* and are " +
                "at most 64 characters, because the key is both an API path segment and the app's own " +
                "route parameter.");
        }

        // Each check throws on the first problem it finds. A descriptor with several faults
        // therefore reports only the earliest one in this sequence.
        if (string.IsNullOrWhiteSpace(descriptor.Title))
        {
            throw new InvalidOperationException($"The mobile screen '{descriptor.Key}' ({origin}) has no title.");
        }

        if (string.IsNullOrWhiteSpace(descriptor.Section.Id) || string.IsNullOrWhiteSpace(descriptor.Section.Title))
        {
            throw new InvalidOperationException(
                $"The mobile screen '{descriptor.Key}' ({origin}) declares a menu section with no id " +
                "or no title.");
        }

        if (string.IsNullOrWhiteSpace(descriptor.PermissionCategory))
        {
            throw new InvalidOperationException(
                $"The mobile screen '{descriptor.Key}' ({origin}) declares no permission category, so " +
                "its grants would have no heading on the role screen.");
        }

        // Every screen must carry a named and titled read permission.
        RequirePermission(
            descriptor.ReadPermission,
            descriptor.ReadPermissionTitle,
            $"the mobile screen '{descriptor.Key}' ({origin})",
            "read");

        // The write half is optional. Once either its name or its title is given, both are
        // required, so a title without a name fails with the missing-permission message.
        if (descriptor.WritePermission != null || descriptor.WritePermissionTitle != null)
        {
            RequirePermission(
                descriptor.WritePermission,
                descriptor.WritePermissionTitle,
                $"the mobile screen '{descriptor.Key}' ({origin})",
                "write");
        }

        // Only these four interfaces give the app something to render. The thread, media and
        // upload checks below add extra requirements on top of them.
        if (screen is not (IMobileCollectionScreen or IMobileRecordScreen or IMobileUploadScreen or IMobileDashboardScreen))
        {
            throw new InvalidOperationException(
                $"The mobile screen '{descriptor.Key}' ({origin}) implements none of " +
                $"{nameof(IMobileCollectionScreen)}, {nameof(IMobileRecordScreen)} or " +
                $"{nameof(IMobileUploadScreen)} or {nameof(IMobileDashboardScreen)}, so the app has " +
                "nothing to draw for it.");
        }

        if (screen is IMobileThreadScreen && screen is not (IMobileCollectionScreen or IMobileRecordScreen))
        {
            throw new InvalidOperationException(
                $"The mobile screen '{descriptor.Key}' ({origin}) implements {nameof(IMobileThreadScreen)} " +
                $"but neither {nameof(IMobileCollectionScreen)} nor {nameof(IMobileRecordScreen)}, so " +
                "the app has no list to open a thread from.");
        }

        // A screen that lets its children be added to must grant it to somebody — the same
        // reasoning RequirePermission already applies to a missing write half.
        if (screen is IMobileThreadScreen && descriptor.WritePermission == null)
        {
            throw new InvalidOperationException(
                $"The mobile screen '{descriptor.Key}' ({origin}) implements {nameof(IMobileThreadScreen)} " +
                "but declares no write permission. Replying is a write; without one, anybody who may " +
                "read the thread could add to it.");
        }

        // A create option that declares an upload needs the screen to offer uploads itself.
        if (screen is IMobileCollectionScreen withSchema and not IMobileUploadScreen &&
            withSchema.CollectionSchema.CreateOptions.Any(option => option.Upload))
        {
            throw new InvalidOperationException(
                $"The mobile screen '{descriptor.Key}' ({origin}) offers an upload create option but " +
                $"does not implement {nameof(IMobileUploadScreen)}.");
        }

        // Only collection screens are checked here. Playable rows require the screen to also
        // implement the media interface.
        if (screen is IMobileCollectionScreen withRows && screen is not IMobileMediaScreen &&
            withRows.CollectionSchema.Row.Playable != null)
        {
            throw new InvalidOperationException(
                $"The mobile screen '{descriptor.Key}' ({origin}) marks rows as playable but does " +
                $"not implement {nameof(IMobileMediaScreen)}.");
        }

        // Action ids are unique per screen and compared ignoring case, so "Approve" and "approve"
        // count as the same action.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var action in screen.Actions)
        {
            if (string.IsNullOrWhiteSpace(action.Id) || string.IsNullOrWhiteSpace(action.Title))
            {
                throw new InvalidOperationException(
                    $"The mobile screen '{descriptor.Key}' ({origin}) declares an action with no id or " +
                    "no title.");
            }

            if (!seen.Add(action.Id))
            {
                throw new InvalidOperationException(
                    $"The mobile screen '{descriptor.Key}' ({origin}) declares the action " +
                    $"'{action.Id}' twice.");
            }

            RequirePermission(
                action.Permission,
                action.PermissionTitle,
                $"action '{action.Id}' of the mobile screen '{descriptor.Key}' ({origin})",
                "run");
        }
    }

    /// <summary>
    /// Checks the name before the title. An action or half with neither fails on the name, and one
    /// with a name but a blank title fails on the title.
    /// </summary>
    private static void RequirePermission(string? name, string? title, string subject, string verb)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException(
                $"No permission governs the {verb} half of {subject}. Declare one; the app is told " +
                "whether it may, never why, so an absent name reads to it as a yes.");
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            throw new InvalidOperationException(
                $"The {verb} permission '{name}' of {subject} has no Persian title, so it would " +
                "appear on the role screen as a bare permission name.");
        }
    }

    /// <summary>
    /// One leading lowercase letter or digit plus up to 63 more characters, 64 in all.
    /// "orders.list" matches, while "-orders", "Orders" and the empty string, including a null key
    /// coalesced to empty, do not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();
}
