/*
 * Keeps draft snapshots of a page translation's editor content in an autosave store, keyed by the
 * "page-content" entity type and the translation id. SaveAsync rejects the request on a missing
 * user id, too many custom fields, a translation not on the page, a row version differing from the
 * stored page, or failed SEO normalization; otherwise it builds a trimmed, sanitized snapshot,
 * serializes it and passes it to the store with the base row version. GetAsync turns a stored
 * snapshot back into editor input, and GetNoticeAsync and DiscardAsync forward to the store.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Autosave;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Models;

namespace Zenvavel.Platform.Features.Pages.Services;

public sealed class PageAutosaveService
{
    /// <summary>
    /// Web defaults use camelCase names; saving and loading share this instance so the JSON written
    /// and read agree.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly PlatformDbContext _dbContext;
    private readonly IContentAutosaveStore _autosaves;
    private readonly ICurrentUser _currentUser;
    private readonly RichContentSanitizer _sanitizer;

    /// <summary>
    /// GetAsync, GetNoticeAsync and DiscardAsync look drafts up under this same key, so changing it
    /// leaves earlier drafts out of reach.
    /// </summary>
    private const string AutosaveEntityType = "page-content";

    public PageAutosaveService(
        PlatformDbContext dbContext,
        IContentAutosaveStore autosaves,
        ICurrentUser currentUser,
        RichContentSanitizer sanitizer)
    {
        _dbContext = dbContext;
        _autosaves = autosaves;
        _currentUser = currentUser;
        _sanitizer = sanitizer;
    }

    public async Task<Result<PageAutosaveResult>> SaveAsync(
        PageAutosaveInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        if (!_currentUser.UserId.HasValue)
        {
            return Result.Failure<PageAutosaveResult>(
                new Error("page.autosave_unauthorized", "نشست کاربری معتبر نیست."));
        }

        // Counts the raw list, blank keys included, so max+1 entries fail even if one of them
        // would later be dropped.
        if (input.CustomFields.Count > PageEditorModel.MaxCustomFields)
        {
            return Result.Failure<PageAutosaveResult>(
                new Error("page.autosave_limits", "تعداد فیلدهای نسخهٔ خودکار بیش از حد مجاز است."));
        }

        // Loaded untracked with its translations, because the page is only compared here and never
        // written.
        var page = await _dbContext.Set<Page>()
            .AsNoTracking()
            .Include(item => item.Translations)
            .FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken)
            .ConfigureAwait(false);

        // The translation must belong to the loaded page; an id from another page gets the same
        // not-found error as a missing page.
        var translation = page?.Translations.FirstOrDefault(item => item.Id == input.TranslationId);
        if (page is null || translation is null)
        {
            return Result.Failure<PageAutosaveResult>(new Error("page.not_found", "برگه یافت نشد."));
        }

        // A row version that fails to parse or differs byte for byte means the page changed since
        // the editor loaded it, so no draft is stored against a stale base.
        var rowVersion = PageInputRules.ParseRowVersion(input.RowVersion);
        if (rowVersion is null || !page.RowVersion.AsSpan().SequenceEqual(rowVersion))
        {
            return Result.Failure<PageAutosaveResult>(
                new Error(
                    "page.concurrency_conflict",
                    "نسخهٔ اصلی برگه تغییر کرده است؛ پیش از ادامه صفحه را تازه\u200Cسازی کنید."));
        }

        var seo = input.Seo.Normalize();
        if (seo.IsFailure)
        {
            return Result.Failure<PageAutosaveResult>(seo.Error);
        }

        // Null title or slug becomes empty, the body goes through the sanitizer, fields with blank
        // keys are dropped and keys trimmed while values stay as given.
        var snapshot = new PageAutosaveSnapshot(
            translation.Id,
            (input.Title ?? string.Empty).Trim(),
            (input.Slug ?? string.Empty).Trim(),
            _sanitizer.Sanitize(input.Body),
            seo.Value,
            input.CustomFields
                .Where(item => !string.IsNullOrWhiteSpace(item.Key))
                .Take(PageEditorModel.MaxCustomFields)
                .Select(item => new PageCustomFieldModel
                {
                    Key = item.Key.Trim(),
                    Value = item.Value
                })
                .ToList());

        var snapshotJson = JsonSerializer.Serialize(snapshot, JsonOptions);
        // Length counts UTF-16 characters of the serialized snapshot, measured after sanitizing,
        // so it limits what is actually stored.
        if (snapshotJson.Length > 2_128_000)
        {
            return Result.Failure<PageAutosaveResult>(
                new Error("page.autosave_too_large", "حجم نسخهٔ خودکار بیش از حد مجاز است."));
        }

        var result = await _autosaves.SaveAsync(
                new ContentAutosaveRequest
                {
                    EntityType = AutosaveEntityType,
                    EntityId = translation.Id,
                    SnapshotJson = snapshotJson,
                    BaseRowVersion = rowVersion
                },
                cancellationToken)
            .ConfigureAwait(false);

        // The store's timestamp and unchanged flag are passed back to the caller.
        return Result.Success(new PageAutosaveResult(result.UpdatedOnUtc, result.Unchanged));
    }

    public async Task<PageAutosaveInput?> GetAsync(
        Guid pageId,
        Guid translationId,
        CancellationToken cancellationToken = default)
    {
        // A page/translation pair that does not match returns null, the same as having no draft.
        var exists = await _dbContext.Set<PageTranslation>()
            .AsNoTracking()
            .AnyAsync(
                translation => translation.Id == translationId && translation.PageId == pageId,
                cancellationToken)
            .ConfigureAwait(false);
        if (!exists)
        {
            return null;
        }

        var entry = await _autosaves.GetAsync(AutosaveEntityType, translationId, cancellationToken)
            .ConfigureAwait(false);
        if (entry is null)
        {
            return null;
        }

        // JSON that reads as null also yields null instead of an input.
        var snapshot = JsonSerializer.Deserialize<PageAutosaveSnapshot>(entry.SnapshotJson, JsonOptions);

        return snapshot is null
            ? null
            : new PageAutosaveInput
            {
                Id = pageId,
                TranslationId = snapshot.TranslationId,
                RowVersion = Convert.ToBase64String(entry.BaseRowVersion),
                Title = snapshot.Title,
                Slug = snapshot.Slug,
                Body = snapshot.Body,
                Seo = SeoEditorModel.From(snapshot.Seo),
                CustomFields = snapshot.CustomFields
            };
    }

    public async Task<PageAutosaveNotice?> GetNoticeAsync(
        Guid translationId,
        DateTimeOffset? modifiedOnUtc,
        byte[]? rowVersion,
        CancellationToken cancellationToken = default)
    {
        // The page's modification time and row version are forwarded for the store to produce its
        // notice, which is converted to the page-level type.
        var notice = await _autosaves.GetNoticeAsync(
                AutosaveEntityType,
                translationId,
                modifiedOnUtc,
                rowVersion,
                cancellationToken)
            .ConfigureAwait(false);

        return notice is null
            ? null
            : new PageAutosaveNotice(notice.UpdatedOnUtc, notice.BaseChanged);
    }

    /// <summary>
    /// Unlike GetAsync, this does not check that the translation exists before discarding.
    /// </summary>
    public Task DiscardAsync(Guid translationId, CancellationToken cancellationToken = default)
    {
        return _autosaves.DiscardAsync(AutosaveEntityType, translationId, cancellationToken);
    }
}

/// <summary>
/// Its property names form the stored JSON, so renaming them changes what later loads can read.
/// </summary>
internal sealed record PageAutosaveSnapshot(
    Guid TranslationId,
    string Title,
    string Slug,
    string Body,
    SeoMetadata Seo,
    List<PageCustomFieldModel> CustomFields);
