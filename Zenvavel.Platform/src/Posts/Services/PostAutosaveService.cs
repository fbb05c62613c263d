/*
 * Keeps draft snapshots of one post translation in a shared autosave store, keyed by the entity
 * type "post" and the translation id. SaveAsync checks the session, the input limits, the taxonomy
 * names, that the translation belongs to the post and the row version. It then builds a cleaned
 * snapshot, turns it into JSON and passes it on with the base row version. GetAsync does the
 * reverse and maps the stored JSON back to editor input. The notice and discard methods pass
 * straight through to the store.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Zenvavel.Framework.Core.Autosave;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;
using Microsoft.EntityFrameworkCore;

namespace Zenvavel.Platform.Features.Posts.Services;

public sealed class PostAutosaveService(PlatformDbContext dbContext, IContentAutosaveStore autosaves, ICurrentUser currentUser, RichContentSanitizer sanitizer)
{
    /// <summary>
    /// Saving and loading use the same web-default options, so stored snapshots read back with the
    /// same property naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<Result<PostAutosaveResult>> SaveAsync(PostAutosaveInput input, CancellationToken cancellationToken = default)
    {
        if (currentUser.UserId is null)
        {
            return Result.Failure<PostAutosaveResult>(new Error("post.autosave_unauthorized", "نشست کاربری معتبر نیست."));
        }

        // The limits apply to the raw input before blank entries are dropped. For example, 17
        // taxonomy entries fail even if some have blank names. The term total also counts
        // duplicates.
        if ((input.CustomFields.Count > PostEditorModel.MaxCustomFields) || (input.Taxonomies.Count > 16) || input.Taxonomies.Sum(item => item.SelectedTermIds.Count) > 500)
        {
            return Result.Failure<PostAutosaveResult>(new Error("post.autosave_limits", "تعداد فیلدها یا دسته\u200Cبندی\u200Cهای نسخهٔ خودکار بیش از حد مجاز است."));
        }

        // Names are compared ignoring case, so "Tags" and "tags" together fail. Blank names are
        // skipped because the snapshot drops them anyway.
        if (input.Taxonomies.Where(item => !string.IsNullOrWhiteSpace(item.SystemName)).GroupBy(item => item.SystemName, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
        {
            return Result.Failure<PostAutosaveResult>(new Error("post.autosave_taxonomy_duplicate", "اطلاعات دسته\u200Cبندی نسخهٔ خودکار تکراری است."));
        }

        // The post is only read, so it is not tracked. A translation id that belongs to another
        // post gives null and ends in not-found.
        var post = await dbContext.Set<Post>().AsNoTracking().Include(item => item.Translations).FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken).ConfigureAwait(false);
        var translation = post?.Translations.FirstOrDefault(item => item.Id == input.TranslationId);
        if (post is null || translation is null)
        {
            return Result.Failure<PostAutosaveResult>(new Error("post.not_found", "مطلب یافت نشد."));
        }

        var baseRowVersion = PostInputRules.ParseRowVersion(input.RowVersion);
        // A draft is accepted only when the editor's row version matches the stored one byte for
        // byte. A version that cannot be parsed counts as a conflict.
        if (baseRowVersion is null || !post.RowVersion.AsSpan().SequenceEqual(baseRowVersion))
        {
            return Result.Failure<PostAutosaveResult>(new Error("post.concurrency_conflict", "نسخهٔ اصلی مطلب تغییر کرده است؛ پیش از ادامه صفحه را تازه\u200Cسازی کنید."));
        }

        var seo = input.Seo.Normalize();
        if (seo.IsFailure)
        {
            return Result.Failure<PostAutosaveResult>(seo.Error);
        }

        // Title and slug are trimmed, and null becomes empty. Body and excerpt go through the
        // sanitizer. Custom fields with blank keys are dropped and the rest capped. Term ids lose
        // Guid.Empty and duplicates, so [a, a, Guid.Empty] becomes [a].
        var snapshot = new AutosaveSnapshot(
            translation.Id,
            (input.Title ?? string.Empty).Trim(),
            (input.Slug ?? string.Empty).Trim(),
            sanitizer.Sanitize(input.Body),
            sanitizer.Sanitize(input.Excerpt),
            seo.Value!,
            input.CustomFields.Where(item => !string.IsNullOrWhiteSpace(item.Key)).Take(PostEditorModel.MaxCustomFields).Select(item => new PostCustomFieldModel { Key = item.Key.Trim(), Value = item.Value }).ToList(),
            input.Taxonomies.Where(item => !string.IsNullOrWhiteSpace(item.SystemName)).Select(item => new AutosaveTaxonomy(item.SystemName.Trim(), item.SelectedTermIds.Where(id => id != Guid.Empty).Distinct().ToList(), item.NewTerms, item.NewTermParentId)).ToList());

        var json = JsonSerializer.Serialize(snapshot, JsonOptions);
        // Length counts UTF-16 characters of the JSON string, not encoded bytes.
        if (json.Length > 2_128_000)
        {
            return Result.Failure<PostAutosaveResult>(new Error("post.autosave_too_large", "حجم نسخهٔ خودکار بیش از حد مجاز است."));
        }

        var saved = await autosaves.SaveAsync(new ContentAutosaveRequest { EntityType = "post", EntityId = translation.Id, SnapshotJson = json, BaseRowVersion = baseRowVersion }, cancellationToken).ConfigureAwait(false);
        return Result.Success(new PostAutosaveResult(saved.UpdatedOnUtc, saved.Unchanged));
    }

    public async Task<PostAutosaveInput?> GetAsync(Guid postId, Guid translationId, CancellationToken cancellationToken = default)
    {
        // Ownership is checked before the store is read, so a mismatched post and translation pair
        // returns null rather than another post's draft.
        var belongs = await dbContext.Set<PostTranslation>().AsNoTracking().AnyAsync(translation => translation.Id == translationId && translation.PostId == postId, cancellationToken).ConfigureAwait(false);
        if (!belongs)
        {
            return null;
        }

        var item = await autosaves.GetAsync("post", translationId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return null;
        }

        var snapshot = JsonSerializer.Deserialize<AutosaveSnapshot>(item.SnapshotJson, JsonOptions);
        // Id comes from the parameter and TranslationId from the snapshot. The stored base row
        // version goes back out as Base64, so the editor resumes from the version the draft was
        // based on.
        return snapshot is null ? null : new PostAutosaveInput
        {
            Id = postId,
            TranslationId = snapshot.TranslationId,
            RowVersion = Convert.ToBase64String(item.BaseRowVersion),
            Title = snapshot.Title,
            Slug = snapshot.Slug,
            Body = snapshot.Body,
            Excerpt = snapshot.Excerpt,
            Seo = SeoEditorModel.From(snapshot.Seo),
            CustomFields = snapshot.CustomFields,
            Taxonomies = snapshot.Taxonomies.Select(item => new PostTaxonomyEditorModel { SystemName = item.SystemName, SelectedTermIds = item.SelectedTermIds, NewTerms = item.NewTerms, NewTermParentId = item.NewTermParentId }).ToList()
        };
    }

    /// <summary>
    /// Gives null when the store has no notice; otherwise it copies the update time and the
    /// base-changed flag.
    /// </summary>
    public async Task<PostAutosaveNotice?> GetNoticeAsync(Guid translationId, DateTimeOffset? modifiedOnUtc, byte[]? rowVersion, CancellationToken cancellationToken = default) => await autosaves.GetNoticeAsync("post", translationId, modifiedOnUtc, rowVersion, cancellationToken).ConfigureAwait(false) is { } notice ? new PostAutosaveNotice(notice.UpdatedOnUtc, notice.BaseChanged) : null;
    public Task DiscardAsync(Guid translationId, CancellationToken cancellationToken = default) => autosaves.DiscardAsync("post", translationId, cancellationToken);
}
