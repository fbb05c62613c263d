/*
 * Records and restores the revision history of one post translation through a shared revision
 * store, using entity type "post" keyed by the translation id. CaptureAsync builds a snapshot of
 * the translation's text, SEO, post-level custom fields and sorted term ids, then stores it as
 * JSON. GetModelAsync lists that history with author names and can compare two of its snapshots
 * field by field. RestoreAsync first checks the caller's row version and captures the current
 * state. It then writes a snapshot back onto the tracked entities, saves them and replaces
 * taxonomy relations. Finally it synchronizes publication state and captures a "restored"
 * revision, all inside one database transaction.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Revisions;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Domain;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// The user directory and taxonomy service arrive as sequences, so the service still works when
/// neither is registered.
/// </summary>
public sealed class PostRevisionService(
    PlatformDbContext dbContext,
    IContentRevisionStore revisions,
    ISettingsService settings,
    IPostTypeRegistry postTypes,
    PostSlugService slugs,
    PostPublicationService publication,
    RichContentSanitizer sanitizer,
    IEnumerable<IUserDirectory> userDirectories,
    IEnumerable<IContentTaxonomyService> taxonomyServices)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the same options serve
    /// both directions, so snapshots written here deserialize back with matching properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private const string CustomFieldOwner = "platform";
    /// <summary>
    /// Only the first registered directory is consulted. With none, every revision author shows the
    /// fixed fallback label.
    /// </summary>
    private readonly IUserDirectory? _users = userDirectories.FirstOrDefault();
    /// <summary>
    /// Only the first registered taxonomy service is used. With none, snapshots carry no term ids
    /// and restores leave term relations untouched.
    /// </summary>
    private readonly IContentTaxonomyService? _taxonomy = taxonomyServices.FirstOrDefault();

    /// <summary>
    /// Each capture also passes the KeepLastRevisions value read from settings at that moment, so
    /// changing the setting affects later captures only.
    /// </summary>
    public async Task CaptureAsync(
        Post post,
        PostTranslation translation,
        PostRevisionReason reason,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await CreateSnapshotAsync(post, translation, cancellationToken).ConfigureAwait(false);
        var json = JsonSerializer.Serialize(snapshot, JsonOptions);
        var revisionSettings = await settings.GetAsync<RevisionSettings>(cancellationToken)
            .ConfigureAwait(false);
        await revisions.CaptureAsync(new RevisionCaptureRequest
        {
            EntityType = "post",
            EntityId = translation.Id,
            SnapshotJson = json,
            Reason = ReasonKey(reason),
            Label = translation.Title,
            KeepLast = revisionSettings.KeepLastRevisions
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Count, delete and clear all scope to entity type "post" plus the translation id, matching
    /// what CaptureAsync writes.
    /// </summary>
    public Task<int> CountAsync(Guid translationId, CancellationToken cancellationToken = default)
        => revisions.CountAsync("post", translationId, cancellationToken);

    public Task<Result> DeleteAsync(
        Guid translationId,
        Guid revisionId,
        CancellationToken cancellationToken = default)
        => revisions.DeleteAsync("post", translationId, revisionId, cancellationToken: cancellationToken);

    public Task<int> ClearAsync(Guid translationId, CancellationToken cancellationToken = default)
        => revisions.ClearAsync("post", translationId, cancellationToken: cancellationToken);

    public async Task<PostRevisionsModel?> GetModelAsync(
        Guid postId,
        Guid translationId,
        Guid? fromId,
        Guid? toId,
        CancellationToken cancellationToken = default)
    {
        // Read-only load, so entities are not tracked, unlike the tracked load in RestoreAsync.
        var post = await dbContext.Set<Post>().AsNoTracking()
            .Include(item => item.Translations)
            .Include(item => item.Metadata)
            .FirstOrDefaultAsync(item => item.Id == postId, cancellationToken).ConfigureAwait(false);
        var selected = post?.Translations.FirstOrDefault(item => item.Id == translationId);
        // Returns null when the post is missing or the translation id belongs to a different post.
        if (post is null || selected is null)
        {
            return null;
        }

        var history = await revisions.GetHistoryAsync(
            "post", translationId, cancellationToken).ConfigureAwait(false);
        // Creator ids are deduplicated so authors are resolved in one batch lookup.
        var userIds = history.Where(item => item.CreatedById.HasValue).Select(item => item.CreatedById!.Value)
            .Distinct().ToList();
        var userEntries = _users is null
            ? new Dictionary<Guid, UserDirectoryEntry>()
            : await _users.FindManyAsync(userIds, cancellationToken).ConfigureAwait(false);
        // The first history entry is the one flagged as latest in the list below.
        var latestId = history.FirstOrDefault()?.Id;
        IReadOnlyList<RevisionCompareField> comparison = Array.Empty<RevisionCompareField>();
        if (fromId is { } from && toId is { } to)
        {
            // Both ids must appear in this translation's history, so ids from another entity never
            // produce a comparison. Otherwise the comparison stays empty.
            var ids = history.Select(item => item.Id).ToHashSet();
            if (ids.Contains(from) && ids.Contains(to))
            {
                var fromJson = await revisions.GetSnapshotJsonAsync(from, cancellationToken).ConfigureAwait(false);
                var toJson = await revisions.GetSnapshotJsonAsync(to, cancellationToken).ConfigureAwait(false);
                // If either snapshot has no stored JSON, the comparison remains empty rather than
                // failing.
                if (fromJson is not null && toJson is not null)
                {
                    var before = Deserialize(fromJson);
                    var after = Deserialize(toJson);
                    // The changed flag uses the raw values, so a null before and an empty after
                    // both display as empty yet are marked changed.
                    comparison =
                    [
                        Field("عنوان", before.Title, after.Title),
                        Field("نامک", before.Slug, after.Slug),
                        Field("چکیده", before.Excerpt, after.Excerpt),
                        Field("محتوا", before.Body, after.Body),
                        Field("عنوان سئو", before.Seo?.MetaTitle, after.Seo?.MetaTitle),
                        Field("توضیح متا", before.Seo?.MetaDescription, after.Seo?.MetaDescription),
                        Field("Canonical", before.Seo?.CanonicalUrl, after.Seo?.CanonicalUrl)
                    ];
                }
            }
        }

        // RowVersion goes out as Base64 so RestoreAsync can parse it back for its concurrency
        // check.
        return new PostRevisionsModel
        {
            PostId = post.Id,
            TranslationId = selected.Id,
            EditCulture = selected.Culture,
            PostTitle = selected.Title,
            RowVersion = Convert.ToBase64String(post.RowVersion),
            FromRevisionId = fromId,
            ToRevisionId = toId,
            Comparison = comparison,
            Revisions =
            [
                .. history.Select(item => new PostRevisionListItem(
                    item.Id,
                    item.RevisionNumber,
                    ReasonFrom(item.Reason),
                    item.CreatedOnUtc,
                    item.CreatedById is { } userId && userEntries.TryGetValue(userId, out var entry)
                        ? entry.DisplayName
                        : "سامانه",
                    item.Label ?? "بدون عنوان",
                    latestId == item.Id))
            ]
        };
    }

    /// <summary>
    /// The post is loaded with tracking because its translation and metadata are modified and saved
    /// below.
    /// </summary>
    public async Task<Result> RestoreAsync(
        Guid postId,
        Guid translationId,
        Guid revisionId,
        string? rowVersionText,
        CancellationToken cancellationToken = default)
    {
        var post = await dbContext.Set<Post>()
            .Include(item => item.Translations)
            .Include(item => item.Metadata)
            .FirstOrDefaultAsync(item => item.Id == postId, cancellationToken).ConfigureAwait(false);
        var revision = await revisions.GetAsync(revisionId, cancellationToken).ConfigureAwait(false);
        // A revision is accepted only if it belongs to a post and to this exact translation. A
        // revision id from another entity fails as not found.
        if (post is null || revision is null || revision.EntityType != "post"
            || revision.EntityId != translationId)
        {
            return Result.Failure(new Error("post.revision_not_found", "نسخهٔ انتخاب‌شده یافت نشد."));
        }

        var json = await revisions.GetSnapshotJsonAsync(revisionId, cancellationToken)
            .ConfigureAwait(false);
        if (json is null)
        {
            return Result.Failure(new Error("post.revision_not_found", "نسخهٔ انتخاب‌شده یافت نشد."));
        }
        var rowVersion = PostInputRules.ParseRowVersion(rowVersionText);
        // A missing or unparsable row version is treated the same as a stale one, before any
        // entity is changed.
        if (rowVersion is null || !post.RowVersion.SequenceEqual(rowVersion))
        {
            return Result.Failure(new Error(
                "post.concurrency_conflict",
                "مطلب پس از بازشدن تاریخچه تغییر کرده است؛ صفحه را تازه‌سازی کنید."));
        }

        var descriptor = postTypes.Find(post.PostType);
        var snapshot = Deserialize(json);
        // The translation must match both the requested id and the id stored inside the snapshot.
        var translation = post.Translations.FirstOrDefault(item =>
            item.Id == translationId && item.Id == snapshot.PostTranslationId);
        if (descriptor is null || translation is null)
        {
            return Result.Failure(new Error("post.translation_missing", "ترجمهٔ مطلب یافت نشد."));
        }

        // The current content is captured as an ordinary update before being overwritten, so the
        // pre-restore state remains in history.
        await CaptureAsync(
            post,
            translation,
            PostRevisionReason.Updated,
            cancellationToken).ConfigureAwait(false);
        translation.Title = snapshot.Title;
        // The snapshot slug is not copied directly. It is normalized with the title as second
        // input and run through the slug service's uniqueness step for this post type, route
        // prefix and culture.
        translation.Slug = await slugs.CreateUniqueAsync(
            post.PostType,
            descriptor.RoutePrefix,
            translation.Culture,
            slugs.NormalizeBase(snapshot.Slug, snapshot.Title),
            post.Id,
            cancellationToken).ConfigureAwait(false);
        // Body and excerpt pass through the sanitizer again instead of being copied verbatim. The
        // title is copied as is.
        translation.Body = sanitizer.Sanitize(snapshot.Body);
        translation.Excerpt = sanitizer.Sanitize(snapshot.Excerpt);
        // A snapshot without SEO leaves the translation's current SEO unchanged.
        if (snapshot.Seo is not null)
        {
            translation.Seo = snapshot.Seo;
        }

        ReplaceCustomFields(post, snapshot.CustomFields);
        // Setting the original value to the caller's row version makes the save compare against
        // the version the caller loaded, not the one just read.
        dbContext.Entry(post).Property(item => item.RowVersion).OriginalValue = rowVersion;
        // Any early return below disposes the transaction without committing, so the save,
        // taxonomy changes and publication sync are rolled back together.
        await using var transaction = await dbContext.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            return Result.Failure(new Error(
                "post.concurrency_conflict",
                "مطلب هم‌زمان تغییر کرد؛ صفحه را تازه‌سازی کنید."));
        }
        // Term ids from the snapshot are resolved against the post type's taxonomies before
        // relations are replaced. A resolution failure aborts the restore.
        if (_taxonomy is not null && descriptor.Taxonomies.Count > 0)
        {
            var termIds = await _taxonomy.ResolveAssignmentAsync(
                descriptor.Taxonomies, snapshot.TermIds, [], translation.Culture, cancellationToken)
                .ConfigureAwait(false);
            if (termIds.IsFailure)
            {
                return Result.Failure(termIds.Error);
            }

            var taxonomyResult = await _taxonomy.ReplaceRelationsAsync(
                    descriptor.Taxonomies, "post", post.Id, termIds.Value.TermIds, cancellationToken)
                .ConfigureAwait(false);
            if (taxonomyResult.IsFailure)
            {
                return taxonomyResult;
            }
        }

        // Publication state is synchronized after the content change so public state reflects the
        // restored slug and text.
        await publication.SynchronizePublicStateAsync(post, descriptor, cancellationToken)
            .ConfigureAwait(false);
        // A second capture records the restored content with reason "restored", inside the
        // still-open transaction.
        await CaptureAsync(
            post,
            translation,
            PostRevisionReason.Restored,
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Term ids are deduplicated and sorted, and custom fields are ordered by key. Capturing the
    /// same state twice therefore produces identical JSON.
    /// </summary>
    private async Task<PostRevisionSnapshot> CreateSnapshotAsync(
        Post post,
        PostTranslation translation,
        CancellationToken cancellationToken)
    {
        var termIds = _taxonomy is null
            ? Array.Empty<Guid>()
            : (await _taxonomy.GetEntityTermsAsync(
                    "post",
                    [post.Id],
                    translation.Culture,
                    cancellationToken).ConfigureAwait(false))
                .TryGetValue(post.Id, out var terms)
                    ? [.. terms.Select(item => item.Id).Distinct().Order()]
                    : [];
        // The leading 2 is written as the first value of every snapshot created here.
        return new(
            2,
            translation.Id,
            translation.Title,
            translation.Slug,
            translation.Body,
            translation.Excerpt,
            translation.Seo,
            [.. post.Metadata
                .Where(item => item.Owner == CustomFieldOwner
                    && item.PostTranslationId is null
                    && !item.IsProtected)
                .OrderBy(item => item.Key)
                .Select(item => new SnapshotCustomField(item.Key, item.ValueJson))],
            termIds);
    }

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into an exception instead of a null
    /// snapshot.
    /// </summary>
    private static PostRevisionSnapshot Deserialize(string json)
        => JsonSerializer.Deserialize<PostRevisionSnapshot>(json, JsonOptions)
            ?? throw new InvalidOperationException("Post revision snapshot is invalid.");

    /// <summary>
    /// This mapping and ReasonFrom mirror each other. Updated and any unlisted value become
    /// "updated", and unknown keys read back as Updated.
    /// </summary>
    private static string ReasonKey(PostRevisionReason reason) => reason switch
    {
        PostRevisionReason.Created => "created",
        PostRevisionReason.Published => "published",
        PostRevisionReason.Scheduled => "scheduled",
        PostRevisionReason.StatusChanged => "status_changed",
        PostRevisionReason.Restored => "restored",
        _ => "updated"
    };

    private static PostRevisionReason ReasonFrom(string key) => key switch
    {
        "created" => PostRevisionReason.Created,
        "published" => PostRevisionReason.Published,
        "scheduled" => PostRevisionReason.Scheduled,
        "status_changed" => PostRevisionReason.StatusChanged,
        "restored" => PostRevisionReason.Restored,
        _ => PostRevisionReason.Updated
    };

    /// <summary>
    /// Nulls display as empty strings, and equality is ordinal, so differences in letter case count
    /// as changes.
    /// </summary>
    private static RevisionCompareField Field(string label, string? before, string? after)
        => new(label, before ?? string.Empty, after ?? string.Empty,
            !string.Equals(before, after, StringComparison.Ordinal), false);

    /// <summary>
    /// Merges snapshot fields into existing entries matched case-insensitively. For example,
    /// existing keys Color and size with snapshot keys color and Weight update Color's value, add
    /// Weight and delete size.
    /// </summary>
    private void ReplaceCustomFields(
        Post post,
        IReadOnlyCollection<SnapshotCustomField> fields)
    {
        var existing = post.Metadata
            .Where(metadata => metadata.Owner == CustomFieldOwner
                && metadata.PostTranslationId is null
                && !metadata.IsProtected)
            .ToList();
        // Take runs before DistinctBy, so duplicate keys still count toward MaxCustomFields. Among
        // keys equal after truncation to 128 characters, ignoring case, only the first is kept.
        foreach (var field in fields.Take(PostEditorModel.MaxCustomFields).DistinctBy(
                     item => item.Key[..Math.Min(item.Key.Length, 128)],
                     StringComparer.OrdinalIgnoreCase))
        {
            var key = field.Key[..Math.Min(field.Key.Length, 128)];
            var metadata = existing.FirstOrDefault(item =>
                string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (metadata is not null)
            {
                metadata.ValueJson = field.ValueJson;
                // Matched entries are removed from the list, so whatever remains afterwards has no
                // counterpart in the snapshot.
                existing.Remove(metadata);
            }
            else
            {
                metadata = new PostMetadata
                {
                    PostId = post.Id,
                    Owner = CustomFieldOwner,
                    Key = key,
                    ValueJson = field.ValueJson,
                    IsProtected = false
                };
                post.Metadata.Add(metadata);
                // New rows are added to both the navigation collection and the context so they are
                // inserted on save.
                dbContext.Add(metadata);
            }
        }

        // Leftover entries are deleted from the database and detached from the post's collection
        // to keep the in-memory post consistent.
        dbContext.RemoveRange(existing);
        foreach (var metadata in existing)
        {
            post.Metadata.Remove(metadata);
        }
    }
}
