/*
 * Backs the menu admin screens by reading and writing menus, their nested item trees, per-culture
 * item text and the mapping of site locations to menus through the EF Core context. Reads project
 * items into flat ItemProjection rows, resolve linked objects through the source registry in one
 * batch per source type, and rebuild the nesting with a recursive walk. SaveTreeAsync treats the
 * submitted tree as the whole new shape of the menu. The two location-saving methods keep one menu
 * per location by moving an existing assignment row rather than adding a second one. Each write
 * evicts the cache tags of the menus it touched, and changes to location assignments also evict
 * LocationsCacheTag.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Menus.Domain;
using Zenvavel.Platform.Features.Menus.Models;

namespace Zenvavel.Platform.Features.Menus.Services;

/// <summary>
/// Administers menus and their item trees as plain data.
/// </summary>
public sealed class MenuAdminService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    ICacheTagInvalidator cacheInvalidator,
    INavMenuLocationRegistry locationRegistry,
    IMenuItemSourceRegistry sourceRegistry,
    IEnumerable<IPageBuilderBlockCatalog> blockCatalogs,
    IServiceProvider services)
{
    /// <summary>Cache tag shared by location-assignment reads and writes.</summary>
    internal const string LocationsCacheTag = "menu-locations";

    /// <summary>
    /// Lists every menu by name with its item count and the display names of the locations it
    /// holds.
    /// </summary>
    public async Task<IReadOnlyList<MenuListItem>> GetMenusAsync(CancellationToken cancellationToken = default)
    {
        // The item count is part of the projection, so it is computed in the same query and no
        // items are loaded.
        var menus = await dbContext.Set<Menu>()
            .AsNoTracking()
            .OrderBy(menu => menu.Name)
            .Select(menu => new
            {
                menu.Id, menu.Name, menu.SystemName,
                Count = menu.Items.Count,
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Every assignment row is read in a single query and grouped in memory, instead of
        // querying once per menu.
        var assignments = await dbContext.Set<MenuLocationAssignment>()
            .AsNoTracking()
            .Select(assignment => new { assignment.MenuId, assignment.LocationId })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // A lookup returns an empty sequence for a menu with no assignments, so byMenu[menu.Id]
        // needs no existence check.
        var byMenu = assignments.ToLookup(assignment => assignment.MenuId);

        // Assignments whose location is no longer in the registry give a null display name and are
        // filtered out, so they do not show in the list.
        return menus.Select(menu => new MenuListItem(
            menu.Id,
            menu.Name,
            menu.SystemName,
            menu.Count,
            byMenu[menu.Id]
                .Select(assignment => locationRegistry.Find(assignment.LocationId)?.DisplayName)
                .Where(name => name is not null)
                .Select(name => name!)
                .ToList())).ToList();
    }

    /// <summary>
    /// Creates an empty menu; an operator can then build its items in place.
    /// </summary>
    public async Task<Result<Guid>> CreateMenuAsync(MenuCreateModel input, CancellationToken cancellationToken = default)
    {
        // The input must not be null, but its string members are dereferenced without checks, so
        // Name and SystemName must not be null either.
        ArgumentNullException.ThrowIfNull(input);
        // The system name is stored trimmed and lower-cased: " Main " becomes "main", and the
        // duplicate check compares that normalized form.
        var systemName = input.SystemName.Trim().ToLowerInvariant();

        // The duplicate check looks at the system name only, so two menus can share a display
        // Name.
        var duplicate = await dbContext.Set<Menu>().AnyAsync(menu => menu.SystemName == systemName, cancellationToken).ConfigureAwait(false);
        if (duplicate)
        {
            // On a duplicate nothing is added or saved.
            return Result.Failure<Guid>(new Error("menu.duplicate", "منویی با این نام سیستمی وجود دارد."));
        }

        Menu menu = new()
        {
            Name = input.Name.Trim(),
            SystemName = systemName,
        };
        // The menu starts with no items and no location assignments.
        dbContext.Set<Menu>().Add(menu);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // menu.Id is read after SaveChangesAsync, so any key value assigned during the save is
        // included in the result.
        return Result.Success<Guid>(menu.Id);
    }

    /// <summary>
    /// Loads a menu and its whole item tree for the builder, with each entry's
    /// text in the edit culture resolved from <paramref name="requestedCulture"/>.
    /// Returns <see langword="null"/> when the menu does not exist.
    /// </summary>
    public async Task<MenuBuilderModel?> GetForEditAsync(Guid id, string? requestedCulture = null, CancellationToken cancellationToken = default)
    {
        // The culture is resolved before anything else, and the same value is used to pick
        // translations, to resolve targets and to mark the current tab.
        var culture = ResolveEditCulture(requestedCulture);

        var menu = await dbContext.Set<Menu>()
            .AsNoTracking()
            .FirstOrDefaultAsync(menu => menu.Id == id, cancellationToken).ConfigureAwait(false);
        // A missing menu returns null rather than a failure Result, so callers must test for null.
        if (menu is null)
        {
            return null;
        }

        // The items are loaded once, their link targets are resolved in batches, and then the
        // nested builder nodes are built from both.
        var items = await LoadItemProjectionsAsync(id, culture, cancellationToken).ConfigureAwait(false);
        var targets = await ResolveTargetsAsync(items, culture, cancellationToken).ConfigureAwait(false);
        var nodes = BuildBuilderNodes(items, targets);

        // The cultures come from all items, so a language tab is flagged as having content if at
        // least one item has a translation in it. The set ignores case because BuildTabs compares
        // registry codes against these values.
        var cultures = items
            .SelectMany(item => item.Cultures)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only this menu's location ids are needed here to mark its own checkboxes.
        var assignedHere = await dbContext.Set<MenuLocationAssignment>()
            .AsNoTracking()
            .Where(assignment => assignment.MenuId == id)
            .Select(assignment => assignment.LocationId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Locations this menu cannot reach: another menu already holds them.
        // Shown disabled, so the operator sees why instead of the assignment
        // silently vanishing on save or reload.
        var elsewhere = await dbContext.Set<MenuLocationAssignment>()
            .AsNoTracking()
            .Where(assignment => assignment.MenuId != id)
            .Join(
                dbContext.Set<Menu>().AsNoTracking(),
                assignment => assignment.MenuId,
                other => other.Id,
                (assignment, other) => new { assignment.LocationId, other.Name })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // The key is the location id and the value is the name of the menu holding it. It ignores
        // case to match the lookups made later in BuildLocationOptions.
        var occupiedBy = elsewhere.ToDictionary(entry => entry.LocationId, entry => entry.Name, StringComparer.OrdinalIgnoreCase);

        // The model collects everything the builder page needs in one object.
        return new MenuBuilderModel
        {
            Id = menu.Id,
            Name = menu.Name,
            SystemName = menu.SystemName,
            Description = menu.Description,
            AutoAddPages = menu.AutoAddPages,
            EditCulture = culture,
            Languages = BuildTabs(cultures, culture),
            Items = nodes,
            Locations = BuildLocationOptions(assignedHere, occupiedBy),
            Sources = BuildSourcePanels(),
            Blocks = await GetBlockOptionsAsync(cancellationToken).ConfigureAwait(false),
            BlocksAvailable = blockCatalogs.Any(),
            // The deepest registered location sets the depth, never less
            // than three levels.
            MaxDepth = Math.Max(3, locationRegistry.All.Count == 0 ? 5 : locationRegistry.All.Max(location => location.MaxDepth)),
        };
    }

    /// <summary>
    /// Saves the whole tree as submitted by the builder. Entries carry their
    /// own ids, so an existing entry keeps its identity and any other
    /// language's translation; the submitted tree simply becomes the shape,
    /// and anything no longer submitted is deleted.
    /// </summary>
    public async Task<Result<IReadOnlyList<MenuBuilderNode>>> SaveTreeAsync(Guid menuId, string? requestedCulture, MenuTreeSaveRequest request, CancellationToken cancellationToken = default)
    {
        // Every entry in request.Items is applied, and whatever is left out is deleted, so an
        // empty list clears the menu.
        ArgumentNullException.ThrowIfNull(request);

        // The culture the operator is editing, falling back to the culture
        // named in the submission, then to the default language.
        var culture = ResolveEditCulture(requestedCulture ?? request.Culture);
        // The language id is only used when a new translation row is created. An unknown culture
        // falls back to the default language's id.
        var languageId = LanguageIdFor(culture);

        // This existence check runs before any items are loaded, so saving to a missing menu
        // changes nothing.
        if (!await dbContext.Set<Menu>().AnyAsync(menu => menu.Id == menuId, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure<IReadOnlyList<MenuBuilderNode>>(new Error("menu.not_found", "منو یافت نشد."));
        }

        // Translations are loaded together with the items and tracked, so Apply can update the row
        // for the edit culture and leave rows in other cultures as they are.
        var existing = await dbContext.Set<MenuItem>()
            .Include(item => item.Translations)
            .Where(item => item.MenuId == menuId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Only this menu's items are in this map, so an id submitted from another menu is not
        // reused and a new item is created instead.
        var existingById = existing.ToDictionary(item => item.Id);
        // Collects the ids of every item kept or created, so any item not in the set is deleted
        // after Apply.
        var survivors = new HashSet<Guid>();

        // Walks one sibling list and recurses into children. Order restarts at 0 for each sibling
        // list and only rises for kept entries, so siblings [A, dropped, B] get orders 0 and 1.
        void Apply(IReadOnlyList<MenuTreeNodeInput> inputs, Guid? parentId)
        {
            var order = 0;
            foreach (var input in inputs)
            {
                // A blank source type counts as a custom link.
                var sourceType = string.IsNullOrWhiteSpace(input.SourceType) ? "custom" : input.SourceType.Trim();
                var custom = string.Equals(sourceType, "custom", StringComparison.OrdinalIgnoreCase);

                // An entry whose source is no longer registered, or that names
                // no target, is dropped rather than saved pointing at nothing.
                if (!custom && (input.ObjectId is null || sourceRegistry.Find(sourceType) is null))
                {
                    // Because the recursion happens after this point, skipping an entry also skips
                    // its whole submitted subtree. Any existing descendants of that entry then
                    // fail to reach survivors and are deleted.
                    continue;
                }

                MenuItem menuItem;
                // An id that matches an existing item in this menu keeps that row, and its
                // translations in other cultures are kept too. A missing or unmatched id creates a
                // new item.
                if (input.Id is { } id && existingById.TryGetValue(id, out var found))
                {
                    menuItem = found;
                }
                else
                {
                    menuItem = new MenuItem { MenuId = menuId };
                    dbContext.Add(menuItem);
                }

                // megaKind is None when the entry is not a mega menu. Otherwise it is BlockGrid
                // only when the submitted int equals BlockGrid, and any other value falls back to
                // Columns.
                var isMega = input.IsMega;
                var megaKind = isMega
                    ? (input.MegaKind == (int)NavMegaKind.BlockGrid ? NavMegaKind.BlockGrid : NavMegaKind.Columns)
                    : NavMegaKind.None;

                // Parent, order and every other field are overwritten on each save, so moving an
                // entry in the builder only means submitting it under another parent.
                menuItem.ParentId = parentId;
                menuItem.SourceType = sourceType;
                // Custom links never keep an ObjectId, even if one was submitted.
                menuItem.ObjectId = custom ? null : input.ObjectId;
                // New-tab is stored as the "_blank" target or null. BuildBuilderNodes reads it
                // back by comparing against the same "_blank" string.
                menuItem.Target = input.NewTab ? "_blank" : null;
                menuItem.CssClasses = MenuLinkSanitizer.Token(input.CssClasses, 256);
                menuItem.Rel = MenuLinkSanitizer.Token(input.Rel, 128);
                menuItem.Icon = MenuLinkSanitizer.Token(input.Icon, 128);
                menuItem.IsMegaMenu = isMega;
                menuItem.MegaKind = megaKind;
                // Zero or negative column counts default to 3, and the result is clamped to 1–6: 0
                // gives 3, 9 gives 6, 4 stays 4.
                menuItem.MegaColumns = Math.Clamp(input.MegaColumns <= 0 ? 3 : input.MegaColumns, 1, 6);
                // A block id is kept only for block-grid panels. Switching to columns or turning
                // mega off clears it.
                menuItem.MegaBlockId = megaKind == NavMegaKind.BlockGrid ? input.MegaBlockId : null;
                menuItem.Order = order++;

                // The label is sanitized to at most 256 characters. An empty result becomes the
                // placeholder text, so every saved translation has a label.
                var label = MenuLinkSanitizer.Text(input.Label, 256) ?? "بدون عنوان";
                // Only the translation for the edit culture is found and changed; other cultures'
                // rows are left untouched.
                var translation = menuItem.Translations.FirstOrDefault(candidate => string.Equals(candidate.Culture, culture, StringComparison.OrdinalIgnoreCase));
                if (translation is null)
                {
                    // A new translation is added both to the context and to the item's collection,
                    // so the next entry in this same pass can find it.
                    translation = new MenuItemTranslation { MenuItemId = menuItem.Id, LanguageId = languageId, Culture = culture, Label = label };
                    dbContext.Add(translation);
                    menuItem.Translations.Add(translation);
                }
                translation.Label = label;
                // Only custom links store a URL. Source entries get theirs from the resolved
                // target when the tree is read.
                translation.Url = custom ? MenuLinkSanitizer.Url(input.Url) : null;
                translation.Title = MenuLinkSanitizer.Text(input.Title, 256);
                translation.Description = MenuLinkSanitizer.Text(input.Description, 512);

                // The item is marked as kept before its children are applied.
                survivors.Add(menuItem.Id);

                if (input.Children.Count > 0)
                {
                    Apply(input.Children, menuItem.Id);
                }
            }
        }

        // Top-level entries are given a null parent.
        Apply(request.Items, null);

        // Every loaded item that the submission did not reach is removed, including items whose
        // sources were dropped above.
        var removed = existing.Where(item => !survivors.Contains(item.Id)).ToList();

        // Removed entries are unlinked from their parents and saved first, so
        // the self-reference never blocks deleting a parent with its children.
        foreach (var item in removed)
        {
            // Clearing ParentId on every removed item means no row being deleted is still
            // referenced as a parent by another row being deleted.
            item.ParentId = null;
        }

        if (removed.Count > 0)
        {
            // This first save also writes every change Apply made, so the unlinking and the new
            // tree are stored before the deletes are queued.
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            dbContext.Set<MenuItem>().RemoveRange(removed);
        }

        // When nothing was removed, this is the only save.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Only this menu's cache tag is evicted, because location assignments have not changed.
        await cacheInvalidator.EvictAsync([$"menu:{menuId}"], cancellationToken).ConfigureAwait(false);

        // The tree is read back from the database, so the builder gets the stored ids, orders and
        // resolved targets in the edit culture.
        var updated = await LoadItemProjectionsAsync(menuId, culture, cancellationToken).ConfigureAwait(false);
        var targets = await ResolveTargetsAsync(updated, culture, cancellationToken).ConfigureAwait(false);
        return Result.Success<IReadOnlyList<MenuBuilderNode>>(BuildBuilderNodes(updated, targets));
    }

    /// <summary>
    /// Updates a menu's name, description, auto-add flag and the set of locations it holds, all in
    /// one save.
    /// </summary>
    public async Task<Result> SaveSettingsAsync(Guid menuId, MenuSettingsRequest request, CancellationToken cancellationToken = default)
    {
        // request.Locations is enumerated without a check, so it must not be null.
        ArgumentNullException.ThrowIfNull(request);

        var menu = await dbContext.Set<Menu>().FirstOrDefaultAsync(menu => menu.Id == menuId, cancellationToken).ConfigureAwait(false);
        if (menu is null)
        {
            return Result.Failure(new Error("menu.not_found", "منو یافت نشد."));
        }

        // A blank name leaves the current name as it is, while the description is always
        // overwritten and may become null.
        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            menu.Name = request.Name.Trim();
        }

        menu.Description = MenuLinkSanitizer.Text(request.Description, 512);
        menu.AutoAddPages = request.AutoAddPages;

        // Assignments are resolved together: one menu can claim several
        // locations at once, but one location still holds exactly one menu.
        var desired = request.Locations
            .Where(locationId => locationRegistry.Find(locationId) is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var assignments = dbContext.Set<MenuLocationAssignment>();
        // This loads both this menu's current assignments and any rows for the desired locations
        // held by other menus, so those rows can be moved.
        var existing = await assignments
            .Where(assignment => assignment.MenuId == menuId || desired.Contains(assignment.LocationId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // ToList takes a snapshot so that removing entries does not change the sequence while it
        // is being enumerated.
        foreach (var assignment in existing.Where(assignment => assignment.MenuId == menuId && !desired.Contains(assignment.LocationId)).ToList())
        {
            assignments.Remove(assignment);
        }

        // A location held by another menu has its row moved: if menu B holds "header" and menu A
        // saves with ["header"], the row's MenuId becomes A and no second row is added.
        foreach (var locationId in desired)
        {
            var current = existing.FirstOrDefault(assignment => string.Equals(assignment.LocationId, locationId, StringComparison.OrdinalIgnoreCase));
            if (current is null)
            {
                assignments.Add(new MenuLocationAssignment { LocationId = locationId, MenuId = menuId });
            }
            else
            {
                current.MenuId = menuId;
            }
        }

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // This menu's tag and the location tag are evicted once the save has succeeded.
        await cacheInvalidator.EvictAsync([$"menu:{menuId}", LocationsCacheTag], cancellationToken).ConfigureAwait(false);

        return Result.Success();
    }

    /// <summary>The site-wide location assignment grid.</summary>
    public async Task<MenuLocationsManageModel> GetLocationsForManageAsync(CancellationToken cancellationToken = default)
    {
        // The menu list gives the options for every location's selector.
        var menus = await dbContext.Set<Menu>()
            .AsNoTracking()
            .OrderBy(menu => menu.Name)
            .Select(menu => new MenuOptionDto(menu.Id, menu.Name))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Builds a map from location id to menu id. Ids are compared without regard to case,
        // matching the lookups against registry location ids below.
        var assignments = await dbContext.Set<MenuLocationAssignment>()
            .AsNoTracking()
            .ToDictionaryAsync(assignment => assignment.LocationId, assignment => assignment.MenuId, StringComparer.OrdinalIgnoreCase, cancellationToken).ConfigureAwait(false);

        return new MenuLocationsManageModel
        {
            Menus = menus,
            Locations = locationRegistry.AvailableIn(services)
                .Select(location => new MenuLocationManageRow(
                    location.Id,
                    location.DisplayName,
                    location.Description,
                    assignments.TryGetValue(location.Id, out var menuId) ? menuId : null))
                .ToList(),
        };
    }

    /// <summary>
    /// Reassigns menu locations in one save: a <c>null</c> or empty value
    /// unassigns the location; a menu may hold several locations at once, but
    /// one location still holds exactly one menu - reassigning it moves it off
    /// whatever menu held it before.
    /// </summary>
    public async Task<Result> SaveLocationsAsync(IReadOnlyDictionary<string, Guid?> assignments, CancellationToken cancellationToken = default)
    {
        // Location ids that are not in the dictionary are left unchanged; only the locations
        // listed are touched.
        ArgumentNullException.ThrowIfNull(assignments);

        var table = dbContext.Set<MenuLocationAssignment>();
        // All assignment rows are loaded once, and each location is looked up in this list.
        var existing = await table.ToListAsync(cancellationToken).ConfigureAwait(false);
        // Gathers every menu whose rendered locations may change, both the old and the new
        // holders, so each one's cache tag can be evicted.
        var affected = new HashSet<Guid>();

        foreach (var (locationId, menuId) in assignments)
        {
            // Unregistered location ids are ignored.
            if (locationRegistry.Find(locationId) is null)
            {
                continue;
            }

            var current = existing.FirstOrDefault(assignment => string.Equals(assignment.LocationId, locationId, StringComparison.OrdinalIgnoreCase));

            // A null or empty Guid both mean unassign. The menu that held the location is recorded
            // before its row is removed.
            if (menuId is null || menuId == Guid.Empty)
            {
                if (current is not null)
                {
                    affected.Add(current.MenuId);
                    table.Remove(current);
                }

                continue;
            }

            // An assignment straight at an unknown menu is dropped rather than
            // left dangling; the grid only ever offers existing menus.
            if (!await dbContext.Set<Menu>().AnyAsync(menu => menu.Id == menuId, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            // No existing row means a new one is added, so one location still ends up with one
            // row.
            if (current is null)
            {
                table.Add(new MenuLocationAssignment { LocationId = locationId, MenuId = menuId.Value });
            }
            else
            {
                // The previous holder is recorded before the row is pointed at the new menu, so
                // both menus' caches are cleared.
                affected.Add(current.MenuId);
                current.MenuId = menuId.Value;
            }

            affected.Add(menuId.Value);
        }

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The locations tag is always evicted, along with one menu tag for each affected menu.
        await cacheInvalidator.EvictAsync([LocationsCacheTag, .. affected.Select(menuId => $"menu:{menuId}")], cancellationToken).ConfigureAwait(false);

        return Result.Success();
    }

    /// <summary>
    /// Deletes a menu by id and fails when the id is not found.
    /// </summary>
    public async Task<Result> DeleteMenuAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var menu = await dbContext.Set<Menu>().FirstOrDefaultAsync(menu => menu.Id == id, cancellationToken).ConfigureAwait(false);
        if (menu is null)
        {
            return Result.Failure(new Error("menu.not_found", "منو یافت نشد."));
        }

        // Only the Menu entity is removed here. Whatever happens to its items and assignments
        // depends on the model's configuration.
        dbContext.Set<Menu>().Remove(menu);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The locations tag is evicted as well, because the deleted menu may have held locations.
        await cacheInvalidator.EvictAsync([$"menu:{id}", LocationsCacheTag], cancellationToken).ConfigureAwait(false);

        return Result.Success();
    }

    /// <summary>
    /// Loads the menu's entries in order, each with its translation in this
    /// culture (if it has one) and the cultures it has been translated into.
    /// </summary>
    private async Task<List<ItemProjection>> LoadItemProjectionsAsync(Guid menuId, string culture, CancellationToken cancellationToken)
    {
        // One query returns every item in the menu, flat and sorted by Order. Parents and children
        // are not grouped; BuildBuilderNodes nests them later.
        var flat = await dbContext.Set<MenuItem>()
            .AsNoTracking()
            .Where(item => item.MenuId == menuId)
            .OrderBy(item => item.Order)
            .Select(item => new
            {
                item.Id,
                item.ParentId,
                item.SourceType,
                item.ObjectId,
                item.Target,
                item.CssClasses,
                item.Rel,
                item.Icon,
                item.IsMegaMenu,
                MegaKind = (int)item.MegaKind,
                item.MegaColumns,
                item.MegaBlockId,
                item.Order,
                Translation = item.Translations
                    .Where(translation => translation.Culture == culture)
                    .Select(translation => new TranslationProjection(translation.Label, translation.Url, translation.Title, translation.Description))
                    .FirstOrDefault(),
                Cultures = item.Translations.Select(translation => translation.Culture).ToList(),
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Anonymous rows are copied into the named ItemProjection record so they can be passed to
        // other methods.
        return flat.Select(item => new ItemProjection(
            item.Id,
            item.ParentId,
            item.SourceType,
            item.ObjectId,
            item.Target,
            item.CssClasses,
            item.Rel,
            item.Icon,
            item.IsMegaMenu,
            item.MegaKind,
            item.MegaColumns,
            item.MegaBlockId,
            item.Order,
            item.Translation,
            item.Cultures)).ToList();
    }

    /// <summary>
    /// Maps each source entry's (source type, object id) to its resolved target, with one provider
    /// call per source type.
    /// </summary>
    private async Task<Dictionary<(string SourceType, Guid ObjectId), MenuLinkTarget>> ResolveTargetsAsync(IReadOnlyList<ItemProjection> items, string culture, CancellationToken cancellationToken)
    {
        // The tuple key compares its strings ordinally, which is why the loop below adds an entry
        // for each casing.
        var map = new Dictionary<(string, Guid), MenuLinkTarget>();

        // Custom links and entries with no object id are left out, and the remaining items are
        // grouped by source type regardless of case.
        foreach (var group in items
            .Where(item => item.ObjectId is not null && !string.Equals(item.SourceType, "custom", StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.SourceType, StringComparer.OrdinalIgnoreCase))
        {
            // A source type that is not registered gets no map entries, so its items are reported
            // as unavailable.
            var provider = sourceRegistry.Find(group.Key);
            if (provider is null)
            {
                continue;
            }

            // Ids are de-duplicated so that each object is requested only once per provider.
            var ids = group.Select(item => item.ObjectId!.Value).Distinct().ToList();
            foreach (var (id, target) in await provider.ResolveAsync(ids, culture, cancellationToken).ConfigureAwait(false))
            {
                // The map holds an entry for each casing used by the group's items.
                foreach (var sourceType in group.Select(item => item.SourceType).Distinct())
                {
                    // Storing the target under each casing lets the exact-case lookup in
                    // BuildBuilderNodes succeed.
                    map[(sourceType, id)] = target;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Rebuilds the nested tree for editing: each entry shows its saved label,
    /// else the target's current name; source entries link to the target's
    /// live URL and report whether that target is still available.
    /// </summary>
    private IReadOnlyList<MenuBuilderNode> BuildBuilderNodes(IReadOnlyList<ItemProjection> items, IReadOnlyDictionary<(string SourceType, Guid ObjectId), MenuLinkTarget> resolved)
    {
        // Items are grouped by ParentId, with null for the roots. The lookup accepts the null key,
        // and a missing key yields an empty group.
        var byParent = items.ToLookup(item => item.ParentId);
        var nodes = new List<MenuBuilderNode>();

        // Depth-first pre-order walk: each node is added to the flat list before its descendants,
        // with depth starting at 0 for roots.
        void Walk(Guid? parentId, int depth)
        {
            // Siblings are sorted by their own Order. Items whose parent is not in the set are
            // never reached, so they are left out.
            foreach (var item in byParent[parentId].OrderBy(item => item.Order))
            {
                var custom = string.Equals(item.SourceType, "custom", StringComparison.OrdinalIgnoreCase);
                MenuLinkTarget? target = null;
                if (!custom && item.ObjectId is { } objectId)
                {
                    resolved.TryGetValue((item.SourceType, objectId), out target);
                }

                // The label is the saved translation label if it is not blank, otherwise the
                // target's label, otherwise the placeholder.
                var label = string.IsNullOrWhiteSpace(item.Translation?.Label) ? target?.Label ?? "بدون عنوان" : item.Translation.Label;
                // Custom links use their stored URL, and source entries use the target's live URL,
                // which is null when the target was not resolved.
                var url = custom ? item.Translation?.Url : target?.Url;
                // The kind is the fixed custom-link label, else the source's display name, else
                // the raw source type string.
                var kind = custom ? "لینک سفارشی" : sourceRegistry.Find(item.SourceType)?.DisplayName ?? item.SourceType;

                nodes.Add(new MenuBuilderNode(
                    item.Id,
                    parentId,
                    depth,
                    item.SourceType,
                    item.ObjectId,
                    label,
                    url,
                    item.Translation?.Title,
                    item.Translation?.Description,
                    item.Target == "_blank",
                    item.CssClasses,
                    item.Rel,
                    item.Icon,
                    item.IsMegaMenu,
                    item.MegaKind,
                    item.MegaColumns,
                    item.MegaBlockId,
                    kind,
                    custom || target is not null && target.IsAvailable));

                // Children are visited right after their parent, at one level deeper.
                Walk(item.Id, depth + 1);
            }
        }

        // The walk starts from the roots, which have a null parent.
        Walk(null, 0);
        return nodes;
    }

    /// <summary>
    /// Every available location, with its occupant if another menu already
    /// holds it. An assignment to <em>this</em> menu is never counted against
    /// it: the flags say who else holds the spot.
    /// </summary>
    private IReadOnlyList<MenuLocationOption> BuildLocationOptions(IReadOnlyList<string> assignedHere, IReadOnlyDictionary<string, string> assignedElsewhere)
    {
        // A set that ignores case, matching the casing rules of the occupiedBy map.
        var here = assignedHere.ToHashSet(StringComparer.OrdinalIgnoreCase);

        List<MenuLocationOption> options = [];
        // The occupant name is null when no other menu holds the location.
        options.AddRange(locationRegistry.AvailableIn(services)
            .Select(location => new MenuLocationOption(
                location.Id,
                location.DisplayName,
                location.Description,
                here.Contains(location.Id),
                assignedElsewhere.GetValueOrDefault(location.Id),
                location.MaxDepth,
                location.SupportsMegaMenu)));

        return options;
    }

    /// <summary>
    /// Produces one panel per registered source, in the registry's order.
    /// </summary>
    private IReadOnlyList<MenuSourcePanel> BuildSourcePanels()
    {
        List<MenuSourcePanel> panels = [];
        panels.AddRange(sourceRegistry.All.Select(source => new MenuSourcePanel(source.SourceType, source.DisplayName, source.Group, source.Order)));
        return panels;
    }

    /// <summary>
    /// Blocks this menu's mega-panel grids can draw from: those offered by the
    /// first registered page-builder catalogue, or none when there is none.
    /// </summary>
    private async Task<IReadOnlyList<MenuBlockOption>> GetBlockOptionsAsync(CancellationToken cancellationToken)
    {
        // Only the first registered catalog is used, and its blocks are listed once for each call.
        var catalog = blockCatalogs.FirstOrDefault();
        if (catalog is null)
        {
            return [];
        }

        // The block list comes from the catalog on every edit load.
        var blocks = await catalog.ListBlocksAsync(cancellationToken).ConfigureAwait(false);

        List<MenuBlockOption> options = [];
        options.AddRange(blocks.Select(block => new MenuBlockOption(block.Id, block.Name)));
        return options;
    }

    /// <summary>
    /// The edit culture: the supported culture asked for, else the default
    /// language; discovery is owned by <see cref="ICultureContext"/>.
    /// </summary>
    private string ResolveEditCulture(string? culture)
    {
        // A blank culture skips the search and falls straight back to the default language.
        if (!string.IsNullOrWhiteSpace(culture))
        {
            // The match ignores case, and the registry's own casing is returned: a request for
            // "EN" returns "en" if the language is registered as "en".
            var supported = cultureContext.Languages.FirstOrDefault(item => string.Equals(item.Code, culture, StringComparison.OrdinalIgnoreCase));
            if (supported is not null)
            {
                return supported.Code;
            }
        }

        // Any unknown or blank culture resolves to the default language code.
        return cultureContext.DefaultLanguage.Code;
    }

    /// <summary>
    /// An unknown culture falls back to the default language's id.
    /// </summary>
    private Guid LanguageIdFor(string culture) =>
        cultureContext.Languages.FirstOrDefault(item => string.Equals(item.Code, culture, StringComparison.OrdinalIgnoreCase))?.Id
        ?? cultureContext.DefaultLanguage.Id;

    /// <summary>
    /// One tab per configured language, flagged as having content if any item has text in that
    /// language and as current if it is the edit culture.
    /// </summary>
    private IReadOnlyList<MenuTranslationTab> BuildTabs(IReadOnlySet<string> existingCultures, string currentCulture)
    {
        List<MenuTranslationTab> tabs = [];
        tabs.AddRange(cultureContext.Languages.Select(language => new MenuTranslationTab(
            language.Code,
            language.NativeName,
            existingCultures.Contains(language.Code),
            string.Equals(language.Code, currentCulture, StringComparison.OrdinalIgnoreCase))));
        return tabs;
    }

    /// <summary>
    /// The text of one item in one culture, as read by LoadItemProjectionsAsync.
    /// </summary>
    private sealed record TranslationProjection(string Label, string Url, string? Title, string? Description);

    /// <summary>
    /// A flat read-only row for one menu item, with MegaKind kept as an int and the list of
    /// cultures the item has text in.
    /// </summary>
    private sealed record ItemProjection(
        Guid Id,
        Guid? ParentId,
        string SourceType,
        Guid? ObjectId,
        string? Target,
        string? CssClasses,
        string? Rel,
        string? Icon,
        bool IsMegaMenu,
        int MegaKind,
        int MegaColumns,
        Guid? MegaBlockId,
        int Order,
        TranslationProjection? Translation,
        List<string> Cultures);
}
