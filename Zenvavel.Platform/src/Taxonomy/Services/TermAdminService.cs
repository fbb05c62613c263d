/*
 * Administers the terms of one taxonomy through EF Core: paged listing with search, loading a term
 * for editing in a chosen culture, and creating, updating and deleting terms one at a time or in
 * bulk. Each public method first finds the taxonomy definition by its system name and limits term
 * queries to that taxonomy's id, so a term from another taxonomy is reported as not found or
 * skipped. Per-culture text lives in translation rows, and reads fall back from the requested
 * culture to the default language. Writes check name, parent and SEO input before anything is
 * saved, then evict cache tags. Deletion runs in a transaction, which a bulk delete shares across
 * all of its terms.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Taxonomy.Domain;
using Zenvavel.Platform.Features.Taxonomy.Models;

namespace Zenvavel.Platform.Features.Taxonomy.Services;

/// <summary>
/// Has no state beyond the three injected collaborators, and all persistence goes through the one
/// context, so an instance follows the context's own single-caller rules.
/// </summary>
public sealed class TermAdminService
{
    /// <summary>
    /// Tracked context used by every method; DeleteTermAsync checks its CurrentTransaction to
    /// decide whether to open a transaction of its own.
    /// </summary>
    private readonly PlatformDbContext dbContext;
    /// <summary>
    /// Supplies the configured languages, the default language and the current culture, which drive
    /// translation fallback, language tabs and redirect paths.
    /// </summary>
    private readonly ICultureContext cultureContext;
    /// <summary>
    /// Evicts cache tags after successful writes; InvalidateAsync holds the standard tag set.
    /// </summary>
    private readonly ICacheTagInvalidator cacheInvalidator;

    public TermAdminService(
        PlatformDbContext dbContext,
        ICultureContext cultureContext,
        ICacheTagInvalidator cacheInvalidator)
    {
        this.dbContext = dbContext;
        this.cultureContext = cultureContext;
        this.cacheInvalidator = cacheInvalidator;
    }

    /// <summary>
    /// Returns null when no taxonomy has the given system name; otherwise returns one page of terms
    /// and, for hierarchical taxonomies, every term of the taxonomy as a parent option.
    /// </summary>
    public async Task<TermIndexModel?> GetIndexAsync(
        string taxonomySystemName,
        PagedQuery query,
        CancellationToken cancellationToken = default,
        string? requestedCulture = null)
    {
        var taxonomy = await dbContext.Set<TaxonomyDefinition>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.SystemName == taxonomySystemName, cancellationToken)
            .ConfigureAwait(false);

        if (taxonomy is null)
        {
            return null;
        }

        // A blank or unknown requested culture resolves to the default language code, so the
        // projections below always compare against a configured code.
        var culture = ResolveEditCulture(requestedCulture);
        var defaultCulture = cultureContext.DefaultLanguage.Code;
        // The projection runs in the database. Name falls back from the edit culture to the
        // default culture, then to any translation, then to empty. Slug stops at the default
        // culture. Description has no fallback. Example: edit culture "en", default "fa", and a
        // term with only a "fa" row lists with the "fa" name and slug and a null description.
        // Translations collects names in both cultures for search only, and UsageCount is a
        // correlated count of relation rows.
        var filtered = dbContext.Set<Term>()
            .AsNoTracking()
            .Where(term => term.TaxonomyId == taxonomy.Id)
            .Select(term => new
            {
                term.Id,
                Name = term.Translations
                    .Where(translation => translation.Culture == culture)
                    .Select(translation => (string?)translation.Name)
                    .FirstOrDefault()
                    ?? term.Translations
                        .Where(translation => translation.Culture == defaultCulture)
                        .Select(translation => (string?)translation.Name)
                        .FirstOrDefault()
                    ?? term.Translations.Select(translation => (string?)translation.Name).FirstOrDefault()
                    ?? string.Empty,
                Slug = term.Translations
                    .Where(translation => translation.Culture == culture)
                    .Select(translation => (string?)translation.Slug)
                    .FirstOrDefault()
                    ?? term.Translations
                        .Where(translation => translation.Culture == defaultCulture)
                        .Select(translation => (string?)translation.Slug)
                        .FirstOrDefault()
                    ?? string.Empty,
                Description = term.Translations
                    .Where(translation => translation.Culture == culture)
                    .Select(translation => translation.Description)
                    .FirstOrDefault(),
                Translations = term.Translations
                    .Where(translation => translation.Culture == culture || translation.Culture == defaultCulture)
                    .Select(translation => translation.Name)
                    .ToList(),
                UsageCount = dbContext.Set<ContentTermRelation>().Count(relation => relation.TermId == term.Id),
                term.ParentId,
                term.DisplayOrder,
                term.IsDefault
            });

        // The trimmed search text filters the projected shape, so it matches the fallback name,
        // the slug, or a name in either culture, and the filter runs before counting and paging.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            filtered = filtered.Where(item =>
                item.Name.Contains(term) ||
                item.Slug.Contains(term) ||
                item.Translations.Any(name => name.Contains(term)));
        }

        // Counts the filtered set before Skip and Take so the paged result reports the full number
        // of matches, not the page size.
        var total = await filtered.CountAsync(cancellationToken).ConfigureAwait(false);
        // Orders by display order, then by resolved name. Example: page 3 with size 20 skips 40
        // rows and takes 20.
        var terms = await filtered
            .OrderBy(item => item.DisplayOrder)
            .ThenBy(item => item.Name)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(item => new TermListItem(
                item.Id,
                item.Name,
                item.Slug,
                item.Description,
                item.ParentId,
                item.DisplayOrder,
                item.UsageCount,
                item.IsDefault))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Parent options cover every term of the taxonomy, not only the current page, and are
        // ordered by resolved name. Flat taxonomies get an empty list without a query.
        var parentOptions = taxonomy.IsHierarchical
            ? await dbContext.Set<Term>()
                .AsNoTracking()
                .Where(item => item.TaxonomyId == taxonomy.Id)
                .Select(item => new
                {
                    item.Id,
                    item.ParentId,
                    Name = item.Translations
                        .Where(translation => translation.Culture == culture)
                        .Select(translation => (string?)translation.Name)
                        .FirstOrDefault()
                        ?? item.Translations
                            .Where(translation => translation.Culture == defaultCulture)
                            .Select(translation => (string?)translation.Name)
                            .FirstOrDefault()
                        ?? item.Translations.Select(translation => (string?)translation.Name).FirstOrDefault()
                        ?? string.Empty
                })
                .OrderBy(item => item.Name)
                .Select(item => new TermParentOption(item.Id, item.Name, item.ParentId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false)
            : [];

        // Echoes the incoming query values so the view can redraw its search and sort controls.
        return new TermIndexModel
        {
            TaxonomySystemName = taxonomy.SystemName,
            TaxonomyDisplayName = taxonomy.DisplayName,
            IsHierarchical = taxonomy.IsHierarchical,
            Terms = new PagedResult<TermListItem>(terms, query.Page, query.PageSize, total),
            ParentOptions = parentOptions,
            Search = query.Search,
            Sort = query.Sort,
            SortDescending = query.SortDescending,
        };
    }

    /// <summary>
    /// Returns null when the taxonomy is unknown, the id is missing, or the term belongs to a
    /// different taxonomy.
    /// </summary>
    public async Task<TermEditModel?> GetForEditAsync(
        string taxonomySystemName,
        Guid id,
        CancellationToken cancellationToken = default,
        string? requestedCulture = null)
    {
        // Unlike CreateAsync, editing works in the requested culture, not the request's current
        // culture.
        var culture = ResolveEditCulture(requestedCulture);
        var taxonomy = await dbContext.Set<TaxonomyDefinition>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.SystemName == taxonomySystemName, cancellationToken)
            .ConfigureAwait(false);
        // Skips the term query when the taxonomy was not found; the null check below covers both
        // cases.
        var term = taxonomy is null
            ? null
            : await dbContext.Set<Term>()
                .AsNoTracking()
                .Include(item => item.Translations)
                .FirstOrDefaultAsync(item => item.Id == id && item.TaxonomyId == taxonomy.Id, cancellationToken)
                .ConfigureAwait(false);

        if (taxonomy is null || term is null)
        {
            return null;
        }

        var defaultCulture = cultureContext.DefaultLanguage.Code;
        // The translation for the edit culture may be absent. Name and Slug then come from the
        // default-culture translation or any translation, so a new language tab opens prefilled.
        // Description and SEO come only from the edit culture.
        var translation = term.Translations.FirstOrDefault(item => item.Culture == culture);
        var fallbackTranslation = term.Translations.FirstOrDefault(item => item.Culture == defaultCulture)
                                  ?? term.Translations.FirstOrDefault();
        // Leaves out the term itself but not its descendants; ValidateParentAsync rejects a
        // descendant as parent at save time.
        var parents = taxonomy.IsHierarchical
            ? await dbContext.Set<Term>()
                .AsNoTracking()
                .Where(item => item.TaxonomyId == taxonomy.Id && item.Id != id)
                .Select(item => new
                {
                    item.Id,
                    item.ParentId,
                    Name = item.Translations
                        .Where(translation => translation.Culture == culture)
                        .Select(translation => (string?)translation.Name)
                        .FirstOrDefault()
                        ?? item.Translations
                            .Where(translation => translation.Culture == defaultCulture)
                            .Select(translation => (string?)translation.Name)
                            .FirstOrDefault()
                        ?? item.Translations.Select(translation => (string?)translation.Name).FirstOrDefault()
                        ?? string.Empty
                })
                .OrderBy(item => item.Name)
                .Select(item => new TermParentOption(item.Id, item.Name, item.ParentId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false)
            : [];

        // UpdateSeo starts true only when the edit-culture translation already has SEO data, which
        // tells UpdateAsync whether to overwrite it.
        return new TermEditModel
        {
            Id = term.Id,
            ParentId = term.ParentId,
            DisplayOrder = term.DisplayOrder,
            IsDefaultTerm = term.IsDefault,
            Name = translation?.Name ?? fallbackTranslation?.Name ?? string.Empty,
            Slug = translation?.Slug ?? fallbackTranslation?.Slug ?? string.Empty,
            Description = translation?.Description,
            UpdateSeo = translation?.Seo != null,
            Seo = Zenvavel.Framework.Web.Seo.SeoEditorModel.From(translation?.Seo),
            CanChangeParent = taxonomy.IsHierarchical,
            ParentOptions = parents,
            EditCulture = culture,
            IsEditingDefaultLanguage = culture == defaultCulture,
            Languages = BuildTabs(term.Translations.Select(item => item.Culture), culture)
        };
    }

    /// <summary>
    /// Checks run in this order: taxonomy, name, parent, SEO normalisation, slug uniqueness.
    /// Nothing is added to the context until all of them pass.
    /// </summary>
    public async Task<Result> CreateAsync(string taxonomySystemName, TermEditModel input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var taxonomy = await dbContext.Set<TaxonomyDefinition>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.SystemName == taxonomySystemName, cancellationToken)
            .ConfigureAwait(false);

        if (taxonomy is null)
        {
            return Result.Failure(new Error("taxonomy.not_found", "طبقه‌بندی یافت نشد."));
        }

        var nameValidation = ValidateName(input.Name);
        if (nameValidation.IsFailure) return nameValidation;

        // Passes a null term id because a new term cannot yet appear among the ancestors, so only
        // cycles that already exist are caught.
        var parentValidation = await ValidateParentAsync(taxonomy, input.ParentId, null, cancellationToken).ConfigureAwait(false);
        if (parentValidation.IsFailure) return parentValidation;

        var seoResult = input.Seo.Normalize();
        if (seoResult.IsFailure)
        {
            return Result.Failure(seoResult.Error);
        }

        // The new term gets exactly one translation, in the request's current culture and current
        // language id, whatever culture the form was shown in.
        var culture = cultureContext.CurrentCulture;
        // Uses the explicit slug when it is not blank, otherwise derives the slug from the name.
        var slug = Slug.Generate(string.IsNullOrWhiteSpace(input.Slug) ? input.Name : input.Slug);

        // Slug uniqueness is checked per taxonomy and per culture, so two taxonomies, or two
        // cultures of one taxonomy, may reuse a slug.
        if (await SlugTakenAsync(taxonomy.Id, culture, slug, null, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure(new Error("term.slug_taken", "این نامک قبلاً استفاده شده است."));
        }

        // IsDefault is never taken from input. ParentId is forced to null for flat taxonomies as
        // well as being validated above.
        var term = new Term
        {
            TaxonomyId = taxonomy.Id,
            ParentId = taxonomy.IsHierarchical ? input.ParentId : null,
            DisplayOrder = input.DisplayOrder
        };

        term.Translations.Add(new TermTranslation
        {
            LanguageId = cultureContext.CurrentLanguageId,
            Culture = culture,
            Name = input.Name.Trim(),
            Slug = slug,
            Description = input.Description?.Trim(),
            Seo = seoResult.Value
        });

        dbContext.Add(term);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Evicts only after the save succeeds, so a failed insert leaves cached pages in place.
        await InvalidateAsync(taxonomySystemName, [term.Id], cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Loads the term tracked, with its translations, by id alone. A second query then requires the
    /// term's own taxonomy to carry the given system name, so an id from another taxonomy returns
    /// not found.
    /// </summary>
    public async Task<Result> UpdateAsync(string taxonomySystemName, TermEditModel input, string? requestedCulture, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var term = await dbContext.Set<Term>()
            .Include(item => item.Translations)
            .FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken)
            .ConfigureAwait(false);

        if (term is null)
        {
            return Result.Failure(new Error("term.not_found", "مورد یافت نشد."));
        }

        var taxonomy = await dbContext.Set<TaxonomyDefinition>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == term.TaxonomyId && item.SystemName == taxonomySystemName, cancellationToken)
            .ConfigureAwait(false);

        if (taxonomy is null)
        {
            return Result.Failure(new Error("term.not_found", "مورد یافت نشد."));
        }

        var nameValidation = ValidateName(input.Name);
        if (nameValidation.IsFailure) return nameValidation;

        // Passes the term's id so the term cannot be made its own parent or be placed under one of
        // its descendants.
        var parentValidation = await ValidateParentAsync(taxonomy, input.ParentId, term.Id, cancellationToken).ConfigureAwait(false);
        if (parentValidation.IsFailure) return parentValidation;

        // Edits the translation for the requested culture, falling back to the default language; a
        // culture without a row gets a new translation below.
        var culture = ResolveEditCulture(requestedCulture);
        var translation = term.Translations.FirstOrDefault(item => item.Culture == culture);
        // When UpdateSeo is false, the existing or empty SEO value is wrapped as a success only to
        // pass the check. It is not written back, because the assignment below is guarded by the
        // same flag.
        var seoResult = input.UpdateSeo
            ? input.Seo.Normalize()
            : Result.Success(translation?.Seo ?? new SeoMetadata());
        if (seoResult.IsFailure)
        {
            return Result.Failure(seoResult.Error);
        }
        var slug = Slug.Generate(string.IsNullOrWhiteSpace(input.Slug) ? input.Name : input.Slug);

        // Excludes this term so that saving it again with its current slug is not reported as
        // taken.
        if (await SlugTakenAsync(term.TaxonomyId, culture, slug, term.Id, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure(new Error("term.slug_taken", "این نامک قبلاً استفاده شده است."));
        }

        // Captured before the translation changes. It is null for a newly added culture, so adding
        // a language never creates a redirect.
        var previousSlug = translation?.Slug;
        // The new row is added with an explicit TermId instead of through the collection. Its Name
        // and Slug are set again below together with the other fields.
        if (translation is null)
        {
            translation = new TermTranslation
            {
                TermId = term.Id,
                LanguageId = LanguageIdFor(culture),
                Culture = culture,
                Name = input.Name.Trim(),
                Slug = slug
            };
            dbContext.Add(translation);
        }

        term.ParentId = taxonomy.IsHierarchical ? input.ParentId : null;
        term.DisplayOrder = input.DisplayOrder;
        translation.Name = input.Name.Trim();
        translation.Slug = slug;
        translation.Description = input.Description?.Trim();
        if (input.UpdateSeo)
        {
            translation.Seo = seoResult.Value;
        }

        // Compares ignoring case, so changing "Tag-One" to "tag-one" writes no redirect.
        var slugChanged = previousSlug is not null
            && !string.Equals(previousSlug, slug, StringComparison.OrdinalIgnoreCase);
        if (slugChanged)
        {
            // The redirect is only staged here, so it commits in the same SaveChangesAsync as the
            // slug change.
            await UpsertSlugRedirectAsync(taxonomy.SystemName, culture, previousSlug!, slug, cancellationToken).ConfigureAwait(false);
        }

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The redirect tag is evicted only after a save that contained a redirect change.
        if (slugChanged)
        {
            await cacheInvalidator.EvictAsync(["zenvavel-redirects"], cancellationToken).ConfigureAwait(false);
        }

        await InvalidateAsync(taxonomySystemName, [term.Id], cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Single deletions evict the cache at once; bulk deletion reaches the same path with
    /// invalidation off.
    /// </summary>
    public async Task<Result> DeleteAsync(string taxonomySystemName, Guid id, CancellationToken cancellationToken = default)
    {
        return await DeleteByIdAsync(taxonomySystemName, id, invalidate: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by single and bulk deletion. With invalidate false, ApplyBulkAsync evicts once for
    /// the whole batch after committing.
    /// </summary>
    private async Task<Result> DeleteByIdAsync(
        string taxonomySystemName,
        Guid id,
        bool invalidate,
        CancellationToken cancellationToken)
    {
        var taxonomy = await dbContext.Set<TaxonomyDefinition>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.SystemName == taxonomySystemName, cancellationToken)
            .ConfigureAwait(false);

        // Loads the term tracked, because DeleteTermAsync removes the instance and saves it.
        var term = taxonomy is null
            ? null
            : await dbContext.Set<Term>()
                .FirstOrDefaultAsync(item => item.Id == id && item.TaxonomyId == taxonomy.Id, cancellationToken)
                .ConfigureAwait(false);

        if (taxonomy is null || term is null)
        {
            return Result.Failure(new Error("term.not_found", "مورد یافت نشد."));
        }

        var result = await DeleteTermAsync(term, taxonomy, cancellationToken).ConfigureAwait(false);
        if (result.IsSuccess && invalidate)
        {
            await InvalidateAsync(taxonomySystemName, [id], cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Accepts only the action "delete", compared ignoring case, and on success returns how many
    /// terms were deleted.
    /// </summary>
    public async Task<Result<int>> ApplyBulkAsync(
        string taxonomySystemName,
        string action,
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (!string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase))
        {
            return Result.Failure<int>(new Error("term.bulk_action_invalid", "عملیات گروهی معتبر نیست."));
        }

        // Empty GUIDs and duplicates are dropped before the limits are checked. Example: 201 ids
        // containing two duplicates leave 199, which passes the limit of 200.
        var selected = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (selected.Count == 0)
        {
            return Result.Failure<int>(new Error("term.bulk_empty", "حداقل یک مورد را انتخاب کنید."));
        }

        if (selected.Count > MaxBulkItems)
        {
            return Result.Failure<int>(new Error("term.bulk_limit", $"در هر عملیات حداکثر {MaxBulkItems} مورد مجاز است."));
        }

        // Keeps only ids of terms in the named taxonomy. Unknown ids are skipped without error, so
        // the returned count can be lower than the number of ids sent.
        var targets = await dbContext.Set<Term>()
            .AsNoTracking()
            .Join(
                dbContext.Set<TaxonomyDefinition>().AsNoTracking(),
                term => term.TaxonomyId,
                taxonomy => taxonomy.Id,
                (term, taxonomy) => new { term, taxonomy })
            .Where(item => selected.Contains(item.term.Id) && item.taxonomy.SystemName == taxonomySystemName)
            .Select(item => new { item.term.Id, item.term.IsDefault })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Rejects the whole batch before anything is deleted if any target is a default term.
        if (targets.Any(item => item.IsDefault))
        {
            return Result.Failure<int>(new Error("term.default_protected", "دستهٔ پیش‌فرض را نمی‌توان حذف کرد."));
        }

        // An outer transaction makes DeleteTermAsync reuse it instead of committing per term. An
        // early return disposes it without commit, which rolls back every deletion already done.
        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var processed = 0;
        foreach (var target in targets)
        {
            var result = await DeleteByIdAsync(taxonomySystemName, target.Id, invalidate: false, cancellationToken).ConfigureAwait(false);
            if (result.IsFailure)
            {
                return Result.Failure<int>(result.Error);
            }

            processed++;
        }

        // Commits once, then evicts every deleted term's tag in one call.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(taxonomySystemName, targets.Select(item => item.Id), cancellationToken).ConfigureAwait(false);
        return Result.Success(processed);
    }

    /// <summary>
    /// Evicts "posts:all", the taxonomy tag and "seo:sitemap", plus one "term:{id}" tag per id.
    /// Example: deleting one tag term evicts four tags.
    /// </summary>
    private ValueTask InvalidateAsync(string taxonomySystemName, IEnumerable<Guid> termIds, CancellationToken cancellationToken)
    {
        return cacheInvalidator.EvictAsync(
            ["posts:all", $"taxonomy:{taxonomySystemName}", "seo:sitemap", .. termIds.Select(id => $"term:{id}")],
            cancellationToken);
    }

    /// <summary>
    /// Stages a permanent redirect from the old content path to the new one without saving; the
    /// caller saves it with the slug change.
    /// </summary>
    private async Task UpsertSlugRedirectAsync(
        string taxonomySystemName,
        string culture,
        string oldSlug,
        string newSlug,
        CancellationToken cancellationToken)
    {
        // The taxonomy named "category" (any case) uses the "category" path segment. Every other
        // taxonomy uses "tag".
        var groupPrefix = string.Equals(taxonomySystemName, "category", StringComparison.OrdinalIgnoreCase)
            ? "category"
            : "tag";
        var from = cultureContext.BuildContentPath(culture, $"{groupPrefix}/{oldSlug}");
        var to = cultureContext.BuildContentPath(culture, $"{groupPrefix}/{newSlug}");
        var rules = dbContext.Set<RedirectRule>();
        // A rule that already starts at the old path is retargeted in place, and its
        // PreserveQueryString setting stays as it was.
        var existing = await rules.FirstOrDefaultAsync(rule => rule.FromPath == from, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            rules.Add(new RedirectRule
            {
                FromPath = from,
                ToPath = to,
                IsPermanent = true,
                PreserveQueryString = true
            });
        }
        else
        {
            existing.ToPath = to;
            existing.IsPermanent = true;
        }

        // Removes a rule that starts at the new path so that renames cannot form a loop. Example:
        // after a→b, renaming back to a adds b→a and removes a→b.
        var reverse = await rules.FirstOrDefaultAsync(rule => rule.FromPath == to, cancellationToken).ConfigureAwait(false);
        if (reverse is not null)
        {
            rules.Remove(reverse);
        }
    }

    /// <summary>
    /// Repeats the default-term guard because single deletions reach this method without the bulk
    /// pre-check.
    /// </summary>
    private async Task<Result> DeleteTermAsync(Term term, TaxonomyDefinition taxonomy, CancellationToken cancellationToken)
    {
        if (term.IsDefault)
        {
            return Result.Failure(new Error("term.default_protected", "دستهٔ پیش‌فرض را نمی‌توان حذف کرد."));
        }

        // Opens a transaction only when none is active. Disposal without commit, such as after an
        // exception, rolls back this term's changes.
        await using var transaction = dbContext.Database.CurrentTransaction is null
            ? await dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false)
            : null;

        // Children are moved to the root level, not deleted, so the subtree survives the parent's
        // removal.
        var children = await dbContext.Set<Term>()
            .Where(item => item.ParentId == term.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var child in children)
        {
            child.ParentId = null;
        }

        var relations = dbContext.Set<ContentTermRelation>();
        // This is an exact, case-sensitive comparison with "category", unlike the case-insensitive
        // check in UpsertSlugRedirectAsync.
        if (taxonomy.SystemName == "category")
        {
            // Left unexecuted so that it composes into the relation subquery below as SQL.
            var categoryTermIds = dbContext.Set<Term>()
                .AsNoTracking()
                .Where(item => item.TaxonomyId == taxonomy.Id)
                .Select(item => item.Id);
            // When the taxonomy has no default term, no content is reassigned and the relations
            // are simply deleted.
            var defaultCategoryId = await dbContext.Set<Term>()
                .AsNoTracking()
                .Where(item => item.TaxonomyId == taxonomy.Id && item.IsDefault)
                .Select(item => (Guid?)item.Id)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
            if (defaultCategoryId is { } destination)
            {
                // Finds content linked to this term that has no other category. Example: a post in
                // A and B keeps only B when A is deleted, while a post only in A is moved to the
                // default category.
                var sourceRelations = await relations
                    .AsNoTracking()
                    .Where(relation => relation.TermId == term.Id)
                    .Where(relation => !relations.Any(other =>
                        other.EntityType == relation.EntityType &&
                        other.EntityId == relation.EntityId &&
                        other.TermId != term.Id &&
                        categoryTermIds.Contains(other.TermId)))
                    .Select(relation => new { relation.EntityType, relation.EntityId })
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
                foreach (var relation in sourceRelations)
                {
                    dbContext.Add(new ContentTermRelation
                    {
                        TermId = destination,
                        EntityType = relation.EntityType,
                        EntityId = relation.EntityId
                    });
                }
            }
        }
        // ExecuteDeleteAsync runs right away in the database and bypasses the change tracker. The
        // new default-category relations are still pending, carry a different TermId, and are
        // inserted by the save below.
        await relations.Where(relation => relation.TermId == term.Id).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);

        dbContext.Remove(term);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        if (transaction is not null)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return Result.Success();
    }

    /// <summary>
    /// A flat taxonomy accepts only a null parent. In a hierarchy, a null parent is valid, and any
    /// other parent must exist in the same taxonomy and must not create a cycle.
    /// </summary>
    private async Task<Result> ValidateParentAsync(
        TaxonomyDefinition taxonomy,
        Guid? parentId,
        Guid? termId,
        CancellationToken cancellationToken)
    {
        if (!taxonomy.IsHierarchical)
        {
            return parentId is null
                ? Result.Success()
                : Result.Failure(new Error("term.parent_not_supported", "این طبقه‌بندی ساختار والد/فرزند ندارد."));
        }

        if (parentId is null)
        {
            return Result.Success();
        }

        if (parentId == termId)
        {
            return Result.Failure(new Error("term.parent_self", "یک مورد نمی‌تواند والد خودش باشد."));
        }

        // Loads the whole taxonomy's id-to-parent map in one query, so walking up the ancestors
        // needs no further database calls.
        var parents = await dbContext.Set<Term>()
            .AsNoTracking()
            .Where(item => item.TaxonomyId == taxonomy.Id)
            .Select(item => new { item.Id, item.ParentId })
            .ToDictionaryAsync(item => item.Id, item => item.ParentId, cancellationToken)
            .ConfigureAwait(false);

        if (!parents.ContainsKey(parentId.Value))
        {
            return Result.Failure(new Error("term.parent_invalid", "والد انتخاب‌شده معتبر نیست."));
        }

        // Walks upward from the proposed parent and fails on reaching the edited term or on seeing
        // a node twice. Example: with C under B under A, placing A under C visits C, then B, then
        // A, which is the term itself. GetValueOrDefault yields null at a root, which ends the
        // walk.
        var seen = new HashSet<Guid>();
        Guid? cursor = parentId;
        while (cursor is not null)
        {
            var current = cursor.Value;
            if (!seen.Add(current) || current == termId)
            {
                return Result.Failure(new Error("term.parent_cycle", "انتخاب این والد باعث ایجاد چرخه در دسته‌ها می‌شود."));
            }

            cursor = parents.GetValueOrDefault(current);
        }

        return Result.Success();
    }

    /// <summary>
    /// Rejects a null or blank name, or a name longer than 256 characters after trimming.
    /// </summary>
    private static Result ValidateName(string? name)
    {
        return string.IsNullOrWhiteSpace(name) || name.Trim().Length > 256
            ? Result.Failure(new Error("term.name_invalid", "نام واردشده معتبر نیست."))
            : Result.Success();
    }

    /// <summary>
    /// Matches ignoring case but returns the configured code, so every later comparison uses the
    /// configured spelling.
    /// </summary>
    private string ResolveEditCulture(string? culture)
    {
        if (!string.IsNullOrWhiteSpace(culture))
        {
            var match = cultureContext.Languages.FirstOrDefault(item =>
                string.Equals(item.Code, culture, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match.Code;
            }
        }

        return cultureContext.DefaultLanguage.Code;
    }

    /// <summary>
    /// Falls back to the default language's id when no configured language has the code.
    /// </summary>
    private Guid LanguageIdFor(string culture)
    {
        return cultureContext.Languages
                   .FirstOrDefault(item => string.Equals(item.Code, culture, StringComparison.OrdinalIgnoreCase))?.Id
               ?? cultureContext.DefaultLanguage.Id;
    }

    /// <summary>
    /// Makes one tab per configured language, in configured order, each flagged for whether a
    /// translation exists and whether it is the current culture. Translations in cultures that are
    /// not configured get no tab.
    /// </summary>
    private IReadOnlyList<TermTranslationTab> BuildTabs(IEnumerable<string> existingCultures, string currentCulture)
    {
        var existing = existingCultures.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tabs = new List<TermTranslationTab>();

        tabs.AddRange(cultureContext.Languages.Select(language => new TermTranslationTab(
            language.Code,
            language.NativeName,
            existing.Contains(language.Code),
            string.Equals(language.Code, currentCulture, StringComparison.OrdinalIgnoreCase))));

        return tabs;
    }

    /// <summary>
    /// Checks whether another term in the same taxonomy already has this slug in this culture;
    /// excludingTermId lets an update ignore the term itself.
    /// </summary>
    private async Task<bool> SlugTakenAsync(
        Guid taxonomyId,
        string culture,
        string slug,
        Guid? excludingTermId,
        CancellationToken cancellationToken)
    {
        var query = dbContext.Set<Term>()
            .AsNoTracking()
            .Where(term => term.TaxonomyId == taxonomyId && (excludingTermId == null || term.Id != excludingTermId))
            .SelectMany(term => term.Translations, (term, translation) => new { term, translation })
            .Where(item => item.translation.Culture == culture && item.translation.Slug == slug)
            .Select(item => item.term.Id);

        return await query.AnyAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maximum number of terms an admin can act on in a single bulk request.
    /// </summary>
    public const int MaxBulkItems = 200;
}
