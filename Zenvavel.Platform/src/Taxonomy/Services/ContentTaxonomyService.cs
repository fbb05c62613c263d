/*
 * Manages how content entities are linked to taxonomy terms, all through one PlatformDbContext: it
 * builds editor term groups, turns an editor's picks and typed-in names into a validated term set,
 * syncs stored relations, and reads terms per entity or for a public term archive. The usual write
 * path is ResolveAssignmentAsync, which may create and save new terms, followed by
 * ReplaceRelationsAsync with the resulting ids, which diffs the stored relations of the named
 * taxonomies against that set. Input lists are trimmed of blank or empty values, de-duplicated and
 * checked against the class limits before their queries run. Over-limit or malformed arguments
 * throw, while invalid selections come back as failed Result values with an error code.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Taxonomy.Domain;

namespace Zenvavel.Platform.Features.Taxonomy.Services;

internal sealed class ContentTaxonomyService : IContentTaxonomyService
{
    /// <summary>
    /// Every method reads and writes through this one context, so each SaveChangesAsync here also
    /// persists any other change already pending in it.
    /// </summary>
    private readonly PlatformDbContext _dbContext;
    /// <summary>
    /// Supplies the language id stamped on translations of newly created terms, and the default
    /// language code used when a selected term has no translation in the requested culture.
    /// </summary>
    private readonly ICultureContext _cultureContext;
    private readonly IPermissionChecker _permissionChecker;
    /// <summary>
    /// Limits are counted after blanks and empty ids are dropped and duplicates removed: taxonomy
    /// names per call, selected term ids per assignment, new names per assignment, and entity or
    /// term ids per batch call.
    /// </summary>
    private const int MaxTaxonomies = 20;
    private const int MaxTermsPerEditor = 500;
    private const int MaxAssignedTerms = 200;
    private const int MaxNewTerms = 20;
    private const int MaxEntityBatch = 500;

    public ContentTaxonomyService(
        PlatformDbContext dbContext,
        ICultureContext cultureContext,
        IPermissionChecker permissionChecker)
    {
        _dbContext = dbContext;
        _cultureContext = cultureContext;
        _permissionChecker = permissionChecker;
    }

    /// <summary>
    /// Builds one group per found taxonomy, ordered by display name, with its visible terms and the
    /// ids to preselect. Requested names with no matching taxonomy are skipped rather than failing.
    /// A null entityId stands for content not stored yet, so default terms are preselected instead
    /// of stored relations.
    /// </summary>
    public async Task<IReadOnlyList<ContentTaxonomyEditorGroup>> GetEditorGroupsAsync(
        IReadOnlyCollection<string> taxonomySystemNames,
        string entityType,
        Guid? entityId,
        string culture,
        CancellationToken cancellationToken = default)
    {
        var names = NormalizeTaxonomyNames(taxonomySystemNames);
        ValidateEntityType(entityType);
        ArgumentException.ThrowIfNullOrWhiteSpace(culture);

        var taxonomies = await _dbContext.Set<TaxonomyDefinition>()
            .AsNoTracking()
            .Where(taxonomy => names.Contains(taxonomy.SystemName))
            .OrderBy(taxonomy => taxonomy.DisplayName)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var taxonomyIds = taxonomies.Select(taxonomy => taxonomy.Id).ToList();
        // Loads every term of the found taxonomies in one query, sorted by taxonomy, display
        // order, then the culture's name. Name, slug and usage count (relations of any entity
        // type) are computed in SQL, with empty strings when the culture has no translation.
        var terms = await _dbContext.Set<Term>()
            .AsNoTracking()
            .Where(term => taxonomyIds.Contains(term.TaxonomyId))
            .OrderBy(term => term.TaxonomyId)
            .ThenBy(term => term.DisplayOrder)
            .ThenBy(term => term.Translations
                .Where(translation => translation.Culture == culture)
                .Select(translation => translation.Name)
                .FirstOrDefault())
            .Select(term => new TermProjection(
                term.Id,
                term.TaxonomyId,
                term.Translations
                    .Where(translation => translation.Culture == culture)
                    .Select(translation => translation.Name)
                    .FirstOrDefault() ?? string.Empty,
                term.Translations
                    .Where(translation => translation.Culture == culture)
                    .Select(translation => translation.Slug)
                    .FirstOrDefault() ?? string.Empty,
                term.ParentId,
                term.DisplayOrder,
                _dbContext.Set<ContentTermRelation>().Count(relation => relation.TermId == term.Id),
                term.IsDefault))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Stored term ids of an existing entity, across any taxonomy; for a new entity the set is
        // empty and default flags drive preselection below.
        var selected = entityId is not { } id
            ? new HashSet<Guid>()
            : (await _dbContext.Set<ContentTermRelation>()
                .AsNoTracking()
                .Where(relation => relation.EntityType == entityType && relation.EntityId == id)
                .Select(relation => relation.TermId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false)).ToHashSet();

        // Must run before the grouping loop because it appends to terms in place, so selected
        // terms that were not listed still reach their group.
        await AddUntranslatedSelectionAsync(
            terms,
            selected,
            taxonomyIds,
            cancellationToken).ConfigureAwait(false);

        var result = new List<ContentTaxonomyEditorGroup>(taxonomies.Count);
        foreach (var taxonomy in taxonomies)
        {
            // Filters the shared term list per taxonomy, keeping the query order of display order,
            // then name.
            var taxonomyTerms = terms
                .Where(term => term.TaxonomyId == taxonomy.Id)
                .Select(term => ToInfo(term, taxonomy.SystemName))
                .ToList();
            // A term without a translation in this culture is hidden unless it is a default or
            // already selected, so a stored assignment never disappears from the editor. Example:
            // an untranslated tag that is neither default nor selected is dropped.
            var visible = taxonomyTerms
                .Where(term => term.IsDefault || term.Name.Length > 0 || selected.Contains(term.Id))
                .ToList();
            // Only visible terms can be preselected; selected ids that belong to other taxonomies
            // fall out here because they are not in this group.
            var selectedForTaxonomy = entityId is null
                ? visible.Where(term => term.IsDefault).Select(term => term.Id).ToArray()
                : visible.Where(term => selected.Contains(term.Id)).Select(term => term.Id).ToArray();
            result.Add(new ContentTaxonomyEditorGroup(
                taxonomy.Id,
                taxonomy.SystemName,
                taxonomy.DisplayName,
                taxonomy.IsHierarchical,
                visible,
                selectedForTaxonomy));
        }

        return result;
    }

    /// <summary>
    /// Validates the picked term ids against the named taxonomies, maps each typed-in name to an
    /// existing term or creates it, and adds the category default when no category term ends up
    /// selected. Creating a term requires the content.taxonomy.manage permission, but reusing an
    /// existing name does not.
    /// </summary>
    public async Task<Result<ContentTaxonomyAssignment>> ResolveAssignmentAsync(
        IReadOnlyCollection<string> taxonomySystemNames,
        IReadOnlyCollection<Guid> selectedTermIds,
        IReadOnlyCollection<ContentNewTerm> newTerms,
        string culture,
        CancellationToken cancellationToken = default)
    {
        var names = NormalizeTaxonomyNames(taxonomySystemNames);
        ArgumentNullException.ThrowIfNull(selectedTermIds);
        ArgumentNullException.ThrowIfNull(newTerms);
        ArgumentException.ThrowIfNullOrWhiteSpace(culture);

        // Empty ids are discarded before counting, so a list of 300 entries holding 150 distinct
        // non-empty ids passes the 200 limit.
        var selected = selectedTermIds
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToHashSet();
        if (selected.Count > MaxAssignedTerms || newTerms.Count > MaxNewTerms)
        {
            return Result.Failure<ContentTaxonomyAssignment>(new Error(
                "taxonomy.assignment_limit",
                "تعداد دسته‌ها یا برچسب‌های انتخاب‌شده بیش از حد مجاز است."));
        }

        var taxonomies = await _dbContext.Set<TaxonomyDefinition>()
            .Where(taxonomy => names.Contains(taxonomy.SystemName))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Names are already de-duplicated, so any count mismatch means at least one requested name
        // matched no definition and the whole assignment fails.
        if (taxonomies.Count != names.Count)
        {
            return Result.Failure<ContentTaxonomyAssignment>(new Error(
                "taxonomy.not_found",
                "یکی از طبقه‌بندی‌های مطلب معتبر نیست."));
        }

        var definitionIds = taxonomies.Select(taxonomy => taxonomy.Id).ToList();
        // Fetches only ids that exist and belong to one of the named taxonomies; as the set is
        // distinct, a shorter result means some picked id is unknown or from another taxonomy.
        var termRows = await _dbContext.Set<Term>()
            .AsNoTracking()
            .Where(term => selected.Contains(term.Id) && definitionIds.Contains(term.TaxonomyId))
            .Select(term => new { term.Id, term.TaxonomyId })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (termRows.Count != selected.Count)
        {
            return Result.Failure<ContentTaxonomyAssignment>(new Error(
                "taxonomy.term_invalid",
                "یکی از دسته‌ها یا برچسب‌های انتخاب‌شده معتبر نیست."));
        }

        // Case-insensitive lookup, so a new term's TaxonomySystemName need not match the stored
        // casing.
        var definitionsBySystemName = taxonomies.ToDictionary(
            taxonomy => taxonomy.SystemName,
            StringComparer.OrdinalIgnoreCase);
        // Collects every requested parent up front and loads their taxonomy ids in one query
        // instead of once per new term.
        var parentIds = newTerms
            .Where(term => term.ParentId.HasValue)
            .Select(term => term.ParentId!.Value)
            .Distinct()
            .ToList();
        var parents = parentIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : await _dbContext.Set<Term>()
                .AsNoTracking()
                .Where(term => parentIds.Contains(term.Id))
                .ToDictionaryAsync(term => term.Id, term => term.TaxonomyId, cancellationToken)
                .ConfigureAwait(false);

        // Resolved lazily and at most once: the permission call happens only when the first name
        // that really needs creating is reached.
        bool? canManage = null;
        foreach (var input in newTerms)
        {
            // A new term must target one of the taxonomies named for this call.
            if (!definitionsBySystemName.TryGetValue(input.TaxonomySystemName, out var definition))
            {
                return Result.Failure<ContentTaxonomyAssignment>(
                    new Error("taxonomy.term_invalid", "طبقه‌بندی اصطلاح جدید معتبر نیست."));
            }

            // The trimmed name must be 1 to 256 characters; whitespace-only input trims to empty
            // and is rejected.
            var value = input.Name.Trim();
            if (value.Length is > 256 or 0)
            {
                return Result.Failure<ContentTaxonomyAssignment>(
                    new Error("taxonomy.name_invalid", "نام دسته یا برچسب معتبر نیست."));
            }

            Guid? parentId = null;
            // A parent is allowed only in a hierarchical taxonomy and must be an existing term of
            // that same taxonomy. Example: a parent id from taxonomy A given for a new term in
            // taxonomy B fails with parent_invalid.
            if (input.ParentId is { } requestedParent)
            {
                if (!definition.IsHierarchical ||
                    !parents.TryGetValue(requestedParent, out var parentTaxonomyId) ||
                    parentTaxonomyId != definition.Id)
                {
                    return Result.Failure<ContentTaxonomyAssignment>(
                        new Error("taxonomy.parent_invalid", "والد انتخاب‌شده معتبر نیست."));
                }
                parentId = requestedParent;
            }

            // An existing term of this taxonomy whose translation in this culture has exactly this
            // name is reused instead of creating another one.
            var existing = await _dbContext.Set<Term>()
                .Where(term => term.TaxonomyId == definition.Id)
                .SelectMany(term => term.Translations, (term, translation) => new { term, translation })
                .Where(item => item.translation.Culture == culture && item.translation.Name == value)
                .Select(item => (Guid?)item.term.Id)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
            if (existing is { } existingId)
            {
                selected.Add(existingId);
                continue;
            }

            canManage ??= await _permissionChecker.IsGrantedAsync(
                "content.taxonomy.manage",
                cancellationToken).ConfigureAwait(false);
            if (canManage != true)
            {
                return Result.Failure<ContentTaxonomyAssignment>(new Error(
                    "taxonomy.create_forbidden",
                    "اجازه ساخت دسته یا برچسب جدید را ندارید."));
            }

            // The slug derives from the trimmed name and is made unique among this taxonomy's
            // slugs in the same culture.
            var slug = await CreateUniqueSlugAsync(
                definition.Id,
                culture,
                Slug.Generate(value),
                cancellationToken).ConfigureAwait(false);
            // New terms carry only their taxonomy and parent, plus a single translation in the
            // requested culture.
            var term = new Term
            {
                TaxonomyId = definition.Id,
                ParentId = parentId,
            };
            term.Translations.Add(new TermTranslation
            {
                LanguageId = _cultureContext.CurrentLanguageId,
                Culture = culture,
                Name = value,
                Slug = slug,
            });
            // Only staged in the context; it is written by the save after the loop, so a failure
            // returned earlier means this method has saved nothing.
            _dbContext.Add(term);
            selected.Add(term.Id);
        }

        // One save covers every created term; it is skipped when no names were supplied.
        if (newTerms.Count > 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // The default fallback applies only when a taxonomy with system name exactly "category" is
        // among the loaded ones.
        var category = taxonomies.FirstOrDefault(taxonomy => taxonomy.SystemName == "category");
        // This first check sees only the validated picks; the query below also covers ids added
        // from newTerms, which termRows does not include.
        var needsDefault = category is not null && !termRows.Any(row => row.TaxonomyId == category.Id);
        if (needsDefault)
        {
            needsDefault = !await _dbContext.Set<Term>()
                .AsNoTracking()
                .AnyAsync(
                    term => selected.Contains(term.Id) && term.TaxonomyId == category!.Id,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (needsDefault)
        {
            // If the category has no term flagged as default, the selection is returned without
            // any category term.
            var defaultTerm = await _dbContext.Set<Term>()
                .AsNoTracking()
                .Where(term => term.TaxonomyId == category!.Id && term.IsDefault)
                .Select(term => (Guid?)term.Id)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
            if (defaultTerm is { } defaultTermId)
            {
                selected.Add(defaultTermId);
            }
        }

        return Result.Success(new ContentTaxonomyAssignment(selected));
    }

    /// <summary>
    /// Makes the entity's relations within the named taxonomies equal termIds, leaving relations to
    /// terms of other taxonomies untouched. Example: stored {A, B} and requested {B, C}: A is
    /// removed, C is added and B stays. An empty termIds clears the entity's relations in those
    /// taxonomies.
    /// </summary>
    public async Task<Result> ReplaceRelationsAsync(
        IReadOnlyCollection<string> taxonomySystemNames,
        string entityType,
        Guid entityId,
        IReadOnlyCollection<Guid> termIds,
        CancellationToken cancellationToken = default)
    {
        var names = NormalizeTaxonomyNames(taxonomySystemNames);
        ValidateEntityType(entityType);
        ArgumentNullException.ThrowIfNull(termIds);
        var selected = termIds.Where(id => id != Guid.Empty).Distinct().ToHashSet();
        if (selected.Count > MaxAssignedTerms)
        {
            return Result.Failure(new Error(
                "taxonomy.assignment_limit",
                "تعداد دسته‌ها یا برچسب‌های انتخاب‌شده بیش از حد مجاز است."));
        }

        // Every requested id must be a term of one of the named taxonomies; otherwise the call
        // fails before anything is changed.
        var allowed = await _dbContext.Set<Term>()
            .AsNoTracking()
            .Join(
                _dbContext.Set<TaxonomyDefinition>().AsNoTracking(),
                term => term.TaxonomyId,
                taxonomy => taxonomy.Id,
                (term, taxonomy) => new { term, taxonomy })
            .Where(item => selected.Contains(item.term.Id) && names.Contains(item.taxonomy.SystemName))
            .Select(item => item.term.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (allowed.Count != selected.Count)
        {
            return Result.Failure(new Error(
                "taxonomy.term_invalid",
                "یکی از دسته‌ها یا برچسب‌ها معتبر نیست."));
        }

        // All term ids of the named taxonomies, used to scope which stored relations this call may
        // touch.
        var taxonomyTermIds = await _dbContext.Set<Term>()
            .AsNoTracking()
            .Join(
                _dbContext.Set<TaxonomyDefinition>().AsNoTracking(),
                term => term.TaxonomyId,
                taxonomy => taxonomy.Id,
                (term, taxonomy) => new { term, taxonomy })
            .Where(item => names.Contains(item.taxonomy.SystemName))
            .Select(item => item.term.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Tracked, unlike the reads above, so the rows no longer wanted can be removed through
        // RemoveRange.
        var relations = await _dbContext.Set<ContentTermRelation>()
            .Where(relation => relation.EntityType == entityType &&
                relation.EntityId == entityId &&
                taxonomyTermIds.Contains(relation.TermId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var current = relations.Select(relation => relation.TermId).ToHashSet();
        _dbContext.RemoveRange(relations.Where(relation => !selected.Contains(relation.TermId)));
        foreach (var termId in selected.Where(id => !current.Contains(id)))
        {
            _dbContext.Add(new ContentTermRelation
            {
                TermId = termId,
                EntityType = entityType,
                EntityId = entityId,
            });
        }

        // One save applies removals and additions together; it runs even when the set is
        // unchanged.
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Returns each requested entity's terms across all taxonomies, ordered by taxonomy system
    /// name, then display order. Every requested id is a key in the result and maps to an empty
    /// list when it has no relations.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<ContentTermInfo>>> GetEntityTermsAsync(
        string entityType,
        IReadOnlyCollection<Guid> entityIds,
        string culture,
        CancellationToken cancellationToken = default)
    {
        ValidateEntityType(entityType);
        ArgumentException.ThrowIfNullOrWhiteSpace(culture);
        var ids = (entityIds ?? throw new ArgumentNullException(nameof(entityIds)))
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        // Empty input returns before the limit check and without a query.
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, IReadOnlyList<ContentTermInfo>>();
        }
        if (ids.Count > MaxEntityBatch)
        {
            throw new ArgumentOutOfRangeException(
                nameof(entityIds),
                $"At most {MaxEntityBatch} entities can be resolved in one request.");
        }

        // Inner joins drop relations whose term or taxonomy row is missing; name and slug fall
        // back to empty strings when the culture has no translation.
        var rows = await _dbContext.Set<ContentTermRelation>()
            .AsNoTracking()
            .Where(relation => relation.EntityType == entityType && ids.Contains(relation.EntityId))
            .Join(
                _dbContext.Set<Term>().AsNoTracking(),
                relation => relation.TermId,
                term => term.Id,
                (relation, term) => new { relation, term })
            .Join(
                _dbContext.Set<TaxonomyDefinition>().AsNoTracking(),
                item => item.term.TaxonomyId,
                taxonomy => taxonomy.Id,
                (item, taxonomy) => new
                {
                    item.relation.EntityId,
                    item.term.Id,
                    item.term.ParentId,
                    Name = item.term.Translations
                        .Where(translation => translation.Culture == culture)
                        .Select(translation => translation.Name)
                        .FirstOrDefault() ?? string.Empty,
                    Slug = item.term.Translations
                        .Where(translation => translation.Culture == culture)
                        .Select(translation => translation.Slug)
                        .FirstOrDefault() ?? string.Empty,
                    item.term.DisplayOrder,
                    UsageCount = _dbContext.Set<ContentTermRelation>().Count(relation => relation.TermId == item.term.Id),
                    item.term.IsDefault,
                    TaxonomySystemName = taxonomy.SystemName,
                })
            .OrderBy(row => row.TaxonomySystemName)
            .ThenBy(row => row.DisplayOrder)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Grouping keeps the database order within each entity's list.
        var grouped = rows
            .GroupBy(row => row.EntityId)
            .ToDictionary(
                group => group.Key,
                IReadOnlyList<ContentTermInfo> (group) => group
                    .Select(row => new ContentTermInfo(
                        row.Id,
                        row.TaxonomySystemName,
                        row.Name,
                        row.Slug,
                        row.ParentId,
                        row.DisplayOrder,
                        row.UsageCount,
                        row.IsDefault))
                    .ToList());
        // Fills in entities with no relations, so callers can index the result by any requested
        // id.
        foreach (var id in ids)
        {
            grouped.TryAdd(id, Array.Empty<ContentTermInfo>());
        }

        return grouped;
    }

    /// <summary>
    /// Returns the distinct entities of this type related to at least one of the given terms, so
    /// several ids act as an OR, not an AND; no order is applied.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> FindEntityIdsByTermsAsync(
        string entityType,
        IReadOnlyCollection<Guid> termIds,
        CancellationToken cancellationToken = default)
    {
        ValidateEntityType(entityType);
        var ids = (termIds ?? throw new ArgumentNullException(nameof(termIds)))
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
        {
            return Array.Empty<Guid>();
        }
        if (ids.Count > MaxEntityBatch)
        {
            throw new ArgumentOutOfRangeException(
                nameof(termIds),
                $"At most {MaxEntityBatch} terms can be resolved in one request.");
        }

        return await _dbContext.Set<ContentTermRelation>()
            .AsNoTracking()
            .Where(relation => relation.EntityType == entityType && ids.Contains(relation.TermId))
            .Select(relation => relation.EntityId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up a term by taxonomy system name and slug in one culture for a public archive page,
    /// returning null when no translation matches.
    /// </summary>
    public async Task<ContentTermArchiveInfo?> FindPublicTermAsync(
        string taxonomySystemName,
        string slug,
        string culture,
        CancellationToken cancellationToken = default)
    {
        // Taxonomy name and slug are trimmed and lowercased before comparing, while culture is
        // only trimmed.
        var normalizedTaxonomy = taxonomySystemName.Trim().ToLowerInvariant();
        culture = culture.Trim();
        var normalizedSlug = slug.Trim().ToLowerInvariant();

        var found = await _dbContext.Set<TermTranslation>()
            .AsNoTracking()
            .Join(_dbContext.Set<Term>(), translation => translation.TermId, term => term.Id, (translation, term) => new { translation, term })
            .Join(_dbContext.Set<TaxonomyDefinition>(), row => row.term.TaxonomyId, taxonomy => taxonomy.Id,
                (row, taxonomy) => new { row.translation, row.term, taxonomy })
            .Where(row => row.translation.Culture == culture &&
                row.translation.Slug == normalizedSlug &&
                row.taxonomy.SystemName == normalizedTaxonomy)
            .Select(row => new PublicTermProjection(
                row.term.Id,
                row.term.TaxonomyId,
                row.taxonomy.IsHierarchical,
                row.taxonomy.SystemName,
                row.translation.Name,
                row.translation.Slug,
                row.translation.Description,
                row.translation.Seo))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (found is null)
        {
            return null;
        }

        // Alternates are the term's translations in every culture, each at its own archive path
        // ("category/<slug>" for categories, "tag/<slug>" for any other taxonomy).
        var routeBase = normalizedTaxonomy == "category" ? "category/" : "tag/";
        var alternates = await _dbContext.Set<TermTranslation>()
            .AsNoTracking()
            .Where(translation => translation.TermId == found.Id)
            .Select(translation => new SeoAlternateLink(translation.Culture, routeBase + translation.Slug, false))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Parent, display order, usage count and default flag are not loaded here and come back as
        // null, 0, 0 and false.
        return new ContentTermArchiveInfo(
            new ContentTermInfo(
                found.Id,
                found.TaxonomySystemName,
                found.Name,
                found.Slug,
                null,
                0,
                0,
                false),
            found.Description,
            found.Seo,
            alternates);
    }

    /// <summary>
    /// Deletes every relation of the given entities of this type, in any taxonomy.
    /// ExecuteDeleteAsync runs one set-based DELETE right away, without SaveChangesAsync and
    /// without updating relation entities the context already tracks.
    /// </summary>
    public async Task RemoveEntityRelationsAsync(
        string entityType,
        IReadOnlyCollection<Guid> entityIds,
        CancellationToken cancellationToken = default)
    {
        ValidateEntityType(entityType);
        var ids = (entityIds ?? throw new ArgumentNullException(nameof(entityIds)))
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        if (ids.Count > MaxEntityBatch)
        {
            throw new ArgumentOutOfRangeException(
                nameof(entityIds),
                $"At most {MaxEntityBatch} entities can be removed in one request.");
        }
        if (ids.Count == 0)
        {
            return;
        }

        await _dbContext.Set<ContentTermRelation>()
            .Where(relation => relation.EntityType == entityType && ids.Contains(relation.EntityId))
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Gives each listed entity the taxonomy's default term when it has no relation in that
    /// taxonomy yet, and leaves entities that already hold any of its terms alone. It returns
    /// without changes when the taxonomy is unknown or has no default term. The system name is
    /// compared as passed, without trimming.
    /// </summary>
    public async Task EnsureDefaultRelationsAsync(
        string taxonomySystemName,
        string entityType,
        IReadOnlyCollection<Guid> entityIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taxonomySystemName);
        ValidateEntityType(entityType);
        ArgumentNullException.ThrowIfNull(entityIds);
        var ids = entityIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count > MaxEntityBatch)
        {
            throw new ArgumentOutOfRangeException(
                nameof(entityIds),
                $"At most {MaxEntityBatch} entities can be initialized in one request.");
        }

        if (ids.Count == 0)
        {
            return;
        }

        var taxonomy = await _dbContext.Set<TaxonomyDefinition>()
            .AsNoTracking()
            .Where(item => item.SystemName == taxonomySystemName)
            .Select(item => new { item.Id })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (taxonomy is null)
        {
            return;
        }

        // If several terms are flagged default, whichever the database returns first is used.
        var termId = await _dbContext.Set<Term>()
            .AsNoTracking()
            .Where(term => term.TaxonomyId == taxonomy.Id && term.IsDefault)
            .Select(term => (Guid?)term.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (termId is not { } selectedTerm)
        {
            return;
        }

        // Left unexecuted as a query, so it becomes a subquery inside the relation lookup below.
        var taxonomyTermIds = _dbContext.Set<Term>()
            .AsNoTracking()
            .Where(term => term.TaxonomyId == taxonomy.Id)
            .Select(term => term.Id);
        var assigned = await _dbContext.Set<ContentTermRelation>()
            .AsNoTracking()
            .Where(relation => relation.EntityType == entityType &&
                ids.Contains(relation.EntityId) &&
                taxonomyTermIds.Contains(relation.TermId))
            .Select(relation => relation.EntityId)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var assignedSet = assigned.ToHashSet();
        // Example: ids {E1, E2, E3} where only E2 has a term in this taxonomy, so relations to the
        // default term are added for E1 and E3.
        foreach (var id in ids.Where(id => !assignedSet.Contains(id)))
        {
            _dbContext.Add(new ContentTermRelation
            {
                TermId = selectedTerm,
                EntityType = entityType,
                EntityId = id,
            });
        }
        // HasChanges reflects every pending change in the context, so the save is skipped only
        // when nothing at all is pending.
        if (_dbContext.ChangeTracker.HasChanges())
        {
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns slugBase when no translation in this taxonomy and culture uses it, otherwise the
    /// first free slugBase-N with N starting at 2. Example: used {news, news-2} gives news-3. The
    /// result stays within 400 characters by cutting the base before adding the suffix.
    /// </summary>
    private async Task<string> CreateUniqueSlugAsync(
        Guid taxonomyId,
        string culture,
        string slugBase,
        CancellationToken cancellationToken)
    {
        // Loads only slugs equal to the base or starting with the base plus a hyphen, the only
        // ones a candidate can collide with.
        var existing = await _dbContext.Set<Term>()
            .AsNoTracking()
            .Where(term => term.TaxonomyId == taxonomyId)
            .SelectMany(term => term.Translations)
            .Where(translation => translation.Culture == culture &&
                (translation.Slug == slugBase || translation.Slug.StartsWith(slugBase + "-")))
            .Select(translation => translation.Slug)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var used = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(slugBase))
        {
            return slugBase;
        }

        for (var index = 2; ; index++)
        {
            var suffix = $"-{index}";
            // Example: a 399-character base with suffix -2 would reach 401, so the base is cut to
            // 398 characters, trailing hyphens are removed, and -2 is appended.
            var slug = slugBase.Length + suffix.Length <= 400
                ? slugBase
                : slugBase[..(400 - suffix.Length)].TrimEnd('-');
            slug += suffix;
            if (!used.Contains(slug))
            {
                return slug;
            }
        }
    }

    /// <summary>
    /// Drops null or whitespace names, trims the rest and removes case-insensitive duplicates,
    /// keeping the first spelling, then enforces MaxTaxonomies on the result. Example: ["Tag", "
    /// tag ", ""] becomes ["Tag"].
    /// </summary>
    private static List<string> NormalizeTaxonomyNames(IReadOnlyCollection<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        var normalized = names.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (normalized.Count > MaxTaxonomies)
        {
            throw new ArgumentOutOfRangeException(
                nameof(names),
                $"At most {MaxTaxonomies} taxonomies can be resolved in one request.");
        }
        return normalized;
    }

    /// <summary>
    /// Null, empty or whitespace throws ArgumentException; more than 64 characters throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static void ValidateEntityType(string entityType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entityType);
        if (entityType.Length > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(entityType));
        }
    }

    /// <summary>
    /// Appends to terms any selected id not already listed that belongs to one of the given
    /// taxonomies. It uses the default language's translation or, failing that, the one whose
    /// culture sorts first. Only terms with at least one translation are added, because the query
    /// pairs each term with its translations.
    /// </summary>
    private async Task AddUntranslatedSelectionAsync(
        List<TermProjection> terms,
        IReadOnlySet<Guid> selected,
        IReadOnlyCollection<Guid> definitionIds,
        CancellationToken cancellationToken)
    {
        var listed = terms.Select(term => term.Id).ToHashSet();
        var missing = selected.Where(termId => !listed.Contains(termId)).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        var defaultCulture = _cultureContext.DefaultLanguage.Code;
        var rows = await _dbContext.Set<Term>()
            .AsNoTracking()
            .Where(term => definitionIds.Contains(term.TaxonomyId) && missing.Contains(term.Id))
            .SelectMany(term => term.Translations, (term, translation) => new
            {
                term.Id,
                term.TaxonomyId,
                translation.Culture,
                translation.Name,
                translation.Slug,
                term.ParentId,
                term.DisplayOrder,
                UsageCount = _dbContext.Set<ContentTermRelation>().Count(relation => relation.TermId == term.Id),
                term.IsDefault,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Example: a term with translations only in de and fr, neither being the default, is shown
        // with its de name and slug.
        terms.AddRange(rows
            .GroupBy(row => row.Id)
            .Select(group => group.FirstOrDefault(
                    row => string.Equals(row.Culture, defaultCulture, StringComparison.OrdinalIgnoreCase))
                ?? group.OrderBy(row => row.Culture).First())
            .Select(row => new TermProjection(
                row.Id,
                row.TaxonomyId,
                row.Name,
                row.Slug,
                row.ParentId,
                row.DisplayOrder,
                row.UsageCount,
                row.IsDefault)));
    }

    /// <summary>
    /// Copies a projection into the public term shape, adding the taxonomy system name that the
    /// projection lacks.
    /// </summary>
    private static ContentTermInfo ToInfo(TermProjection term, string taxonomySystemName)
        => new(
            term.Id,
            taxonomySystemName,
            term.Name,
            term.Slug,
            term.ParentId,
            term.DisplayOrder,
            term.UsageCount,
            term.IsDefault);

    /// <summary>
    /// Flat term row used by the editor view before it is split into per-taxonomy groups.
    /// </summary>
    private sealed record TermProjection(
        Guid Id,
        Guid TaxonomyId,
        string Name,
        string Slug,
        Guid? ParentId,
        int DisplayOrder,
        int UsageCount,
        bool IsDefault);

    /// <summary>
    /// Row read by FindPublicTermAsync, carrying the matched translation's description and SEO data
    /// along with the term.
    /// </summary>
    private sealed record PublicTermProjection(
        Guid Id,
        Guid TaxonomyId,
        bool IsHierarchical,
        string TaxonomySystemName,
        string Name,
        string Slug,
        string? Description,
        SeoMetadata Seo);
}
