/*
 * Loads, validates and saves pages that are edited one culture at a time. The Page row holds
 * shared state such as status, visibility, author, layout, password hash, custom CSS and JS, and
 * custom fields. Each PageTranslation holds one culture's title, slug, body and SEO. Editor reads
 * go through GetForEditAsync or CreateModelAsync and then PrepareAsync, which re-reads
 * server-owned values and permissions instead of trusting posted ones. Writes run NormalizeAsync,
 * then the publication service's status and schedule resolution, then entity mutation, save,
 * public-state sync and revision capture inside one database transaction; lifecycle events are
 * raised only after commit.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Events;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Content.Services;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Settings;

namespace Zenvavel.Platform.Features.Pages.Services;

/// <summary>
/// Persists hierarchical pages and their localized frontend editions. URL uniqueness
/// is scoped to the edited culture, while each page keeps one identity and author.
/// </summary>
public sealed class PageService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPostEditorPanelRegistry panels,
    IPermissionChecker permissionChecker,
    IEnumerable<IWidgetMediaProvider> mediaProviders,
    IPasswordHasher<Page> passwordHasher,
    RichContentSanitizer sanitizer,
    PageAuthorService authors,
    PageSlugService slugs,
    PagePublicationService publication,
    PageRevisionService revisions,
    PageAutosaveService autosaves,
    IPageBuilderContentAccessor pageBuilderContent,
    IPageBuilderContentSummarizer builderSummarizer,
    ISettingsService settings,
    ContentLayoutChoiceNormalizer layout,
    IEventPublisher events,
    ICacheTagInvalidator cacheInvalidator)
{
    /// <summary>
    /// Marks metadata rows that make up the editor's custom-field list. Reading, replacing and
    /// adding all combine this tag with "no translation id" and "not protected", so metadata
    /// outside that set is never shown or changed here.
    /// </summary>
    private const string CustomFieldOwner = "platform";
    /// <summary>
    /// Only the first registered media provider is used. With none registered, featured-media
    /// previews stay empty and NormalizeAsync rejects any newly chosen media id.
    /// </summary>
    private readonly IWidgetMediaProvider? _mediaProvider = mediaProviders.FirstOrDefault();

    // ---- Editor model ------------------------------------------------------

    public async Task<PageEditorModel?> CreateModelAsync(CancellationToken cancellationToken = default)
    {
        // New pages start as public drafts in the default language with comments off. They are
        // authored by the current user, or by Guid.Empty when no user id is available.
        var model = new PageEditorModel
        {
            EditCulture = cultureContext.DefaultLanguage.Code,
            Status = PageStatus.Draft,
            RequestedStatus = PageStatus.Draft,
            Visibility = PageVisibility.Public,
            AllowComments = false,
            AuthorId = authors.CurrentUserId ?? Guid.Empty,
            AuthorDisplayName = authors.CurrentUserName
        };
        // PrepareAsync then adds panels, permissions, layout options and author choices; for a new
        // model it does no page lookup.
        return await PrepareAsync(model, refreshConcurrencyToken: false, cancellationToken).ConfigureAwait(false);
    }

    public async Task<PageEditorModel?> GetForEditAsync(
        Guid id,
        string? culture = null,
        CancellationToken cancellationToken = default)
    {
        // A blank or unconfigured culture falls back to the default language, so the default
        // edition is shown instead of an empty one.
        var editCulture = ResolveEditCulture(culture);
        // Loaded without tracking because nothing is saved here. Translations and metadata are
        // included because the edition and the custom fields both come from them.
        var page = await dbContext.Set<Page>()
            .AsNoTracking()
            .Include(item => item.Translations)
            .Include(item => item.Metadata)
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);

        if (page is null)
        {
            return null;
        }

        // The page may have no translation for this culture. Then title, slug and body stay null,
        // TranslationId is Guid.Empty and TranslationExists is false, so a save creates that
        // edition.
        var translation = page.Translations.FirstOrDefault(item => string.Equals(
            item.Culture,
            editCulture,
            StringComparison.OrdinalIgnoreCase));
        // RowVersion goes to the form as Base64 and returns with the post, where UpdateAsync
        // decodes it to detect edits made elsewhere. Custom fields use the same owner, page-level
        // and unprotected filter as ReplaceCustomFields, and their JSON is decoded for display.
        var model = new PageEditorModel
        {
            Id = page.Id,
            TranslationId = translation?.Id ?? Guid.Empty,
            RowVersion = Convert.ToBase64String(page.RowVersion),
            Title = translation?.Title,
            Slug = translation?.Slug,
            Body = translation?.Body,
            Seo = SeoEditorModel.From(translation?.Seo ?? new SeoMetadata()),
            EditCulture = editCulture,
            TranslationExists = translation is not null,
            Languages = BuildTabs(page.Translations.Select(item => item.Culture), editCulture),
            Status = page.Status,
            RequestedStatus = page.Status,
            Visibility = page.Visibility,
            HasPassword = page.PasswordHash is not null,
            AllowComments = page.AllowComments,
            FeaturedMediaId = page.FeaturedMediaId,
            AuthorId = page.AuthorId,
            UseBlankCanvas = page.UseBlankCanvas,
            HeaderMode = page.HeaderMode,
            HeaderPartId = page.HeaderPartId,
            FooterMode = page.FooterMode,
            FooterPartId = page.FooterPartId,
            CustomCss = page.CustomCss,
            CustomJs = page.CustomJs,
            CustomFields = page.Metadata
                .Where(metadata => metadata.Owner == CustomFieldOwner
                    && !metadata.PageTranslationId.HasValue
                    && !metadata.IsProtected)
                .OrderBy(metadata => metadata.Key)
                .Select(metadata => new PageCustomFieldModel
                {
                    Key = metadata.Key,
                    Value = ReadCustomFieldValue(metadata.ValueJson)
                })
                .ToList(),
            CreatedOnUtc = page.CreatedOnUtc,
            ModifiedOnUtc = page.ModifiedOnUtc,
            PublishedOnUtc = page.PublishedOnUtc,
            ScheduledForUtc = page.ScheduledForUtc,
            ScheduledAtLocal = PersianDate.Format(page.ScheduledForUtc, withTime: true)
        };
        // Status, timestamps and token already come from the row just read, so no token refresh is
        // requested; PrepareAsync only fills RowVersion if it is blank.
        return await PrepareAsync(model, refreshConcurrencyToken: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Completes a submitted model, refreshing read-only authorization, authors, panels, timestamps,
    /// builder state and editorial defaults for form re-rendering.
    /// </summary>
    public async Task<PageEditorModel?> PrepareAsync(
        PageEditorModel model,
        bool refreshConcurrencyToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Normalized first because tabs, URLs and the translation lookup below all key on the edit
        // culture.
        model.EditCulture = ResolveEditCulture(model.EditCulture);
        // Panels whose RequiredPermission the user lacks are dropped, so the form renders only
        // panels the user may use.
        model.MainPanels = await GetAllowedPanelsAsync(PostEditorPanelPlacement.Main, cancellationToken)
            .ConfigureAwait(false);
        model.SidebarPanels = await GetAllowedPanelsAsync(PostEditorPanelPlacement.Sidebar, cancellationToken)
            .ConfigureAwait(false);
        model.LayoutParts = await layout.GetOptionsAsync(cancellationToken).ConfigureAwait(false);
        model.CanPublish = await publication.CanPublishAsync(cancellationToken).ConfigureAwait(false);
        model.CanEditCustomJs = await permissionChecker.IsGrantedAsync(
            "content.pages.custom_js",
            cancellationToken).ConfigureAwait(false);
        model.CanUseBuilder = await permissionChecker.IsGrantedAsync(
            "admin.page_builder.manage",
            cancellationToken).ConfigureAwait(false);
        // Checked once here and used below to decide whether a posted author may stand in the
        // re-rendered form.
        var canAssignAuthor = await authors.CanAssignAsync(cancellationToken).ConfigureAwait(false);

        // For an existing page, status, password presence, timestamps and schedule are overwritten
        // from the database, because a posted form may carry stale or altered values.
        if (!model.IsNew)
        {
            var current = await dbContext.Set<Page>()
                .AsNoTracking()
                .Where(page => page.Id == model.Id)
                .Select(page => new
                {
                    page.Status,
                    page.AuthorId,
                    page.PasswordHash,
                    page.CreatedOnUtc,
                    page.ModifiedOnUtc,
                    page.PublishedOnUtc,
                    page.ScheduledForUtc,
                    page.RowVersion,
                    Translations = page.Translations
                        .Select(translation => new { translation.Id, translation.Culture })
                        .ToList()
                })
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            // The page was deleted after the form was loaded; null tells the caller it no longer
            // exists.
            if (current is null)
            {
                return null;
            }

            model.Status = current.Status;
            model.HasPassword = current.PasswordHash is not null;
            // The posted author is kept only if the user may assign authors and actually chose
            // one. For example, a user without that right who posts someone else's id sees the
            // stored author again.
            if (!canAssignAuthor || model.AuthorId == Guid.Empty)
            {
                model.AuthorId = current.AuthorId;
            }

            model.CreatedOnUtc = current.CreatedOnUtc;
            model.ModifiedOnUtc = current.ModifiedOnUtc;
            model.PublishedOnUtc = current.PublishedOnUtc;
            model.ScheduledForUtc = current.ScheduledForUtc;
            // A posted schedule text is kept so the user's input survives a failed save; only a
            // blank one is filled from the stored UTC time.
            if (string.IsNullOrWhiteSpace(model.ScheduledAtLocal))
            {
                model.ScheduledAtLocal = PersianDate.Format(current.ScheduledForUtc, withTime: true);
            }
            // A posted RequestedStatus outside the enum's defined values falls back to the stored
            // status.
            if (!Enum.IsDefined(model.RequestedStatus))
            {
                model.RequestedStatus = current.Status;
            }

            // The posted token is kept unless a refresh is requested or it is missing. A form
            // re-shown after a conflict therefore still carries the stale version, and passing
            // true adopts the current one so the next save can pass the check in UpdateAsync.
            if (refreshConcurrencyToken || string.IsNullOrWhiteSpace(model.RowVersion))
            {
                model.RowVersion = Convert.ToBase64String(current.RowVersion);
            }
            // TranslationId and TranslationExists are recomputed from the stored translations for
            // the edit culture, overwriting what was posted.
            var translation = current.Translations.FirstOrDefault(item => string.Equals(
                item.Culture,
                model.EditCulture,
                StringComparison.OrdinalIgnoreCase));
            model.TranslationExists = translation is not null;
            model.TranslationId = translation?.Id ?? Guid.Empty;
            model.Languages = BuildTabs(current.Translations.Select(item => item.Culture), model.EditCulture);

            // Revision count, autosave notice and builder use are tracked per translation, so they
            // are looked up only once this culture's edition exists.
            if (model.TranslationExists)
            {
                model.RevisionCount = await revisions.CountAsync(model.TranslationId, cancellationToken)
                    .ConfigureAwait(false);
                model.Autosave = await autosaves.GetNoticeAsync(
                    model.TranslationId,
                    current.ModifiedOnUtc,
                    current.RowVersion,
                    cancellationToken).ConfigureAwait(false);
                // UsesBuilder is true when the builder resolves a preview document for this
                // translation.
                model.UsesBuilder = await pageBuilderContent.ResolveAsync(
                    model.Id,
                    model.TranslationId,
                    preview: true,
                    cancellationToken).ConfigureAwait(false) is not null;
            }
        }
        else if (model.AuthorId == Guid.Empty)
        {
            model.AuthorId = authors.CurrentUserId ?? Guid.Empty;
        }

        // UrlPrefix is the culture's content path with an empty slug, and PublicPath appends the
        // slug. For an unsaved edition TranslationId is Guid.Empty, so the preview link has no
        // translationId query; otherwise "?translationId=<id>" is appended.
        model.UrlPrefix = cultureContext.BuildContentPath(model.EditCulture, string.Empty);
        model.PublicPath = cultureContext.BuildContentPath(model.EditCulture, model.Slug ?? string.Empty);
        var previewPath = cultureContext.BuildContentPath(model.EditCulture, $"preview/page/{model.Id}");
        model.PreviewPath = model.TranslationId == Guid.Empty
            ? previewPath
            : $"{previewPath}?translationId={model.TranslationId}";
        // Runs after AuthorId is settled above, so the selected display name matches the final
        // author.
        var authorOptions = await authors.GetOptionsAsync(model.AuthorId, cancellationToken).ConfigureAwait(false);
        model.CanAssignAuthor = authorOptions.CanAssign;
        model.Authors = authorOptions.Authors;
        model.AuthorDisplayName = authorOptions.SelectedDisplayName;
        var editorial = await settings.GetAsync<PageEditorialSettings>(cancellationToken).ConfigureAwait(false);
        model.AutosaveIntervalSeconds = editorial.AutosaveIntervalSeconds;

        // Skipped when the user ticked removal, so the preview disappears from the re-rendered
        // form. A missing asset leaves the URL null, and the alt text falls back from alt text to
        // title to file name.
        if (!model.RemoveFeaturedMedia && model.FeaturedMediaId is { } mediaId && _mediaProvider is not null)
        {
            var asset = await _mediaProvider.FindAsync(mediaId, cancellationToken).ConfigureAwait(false);
            model.FeaturedMediaUrl = asset?.Url;
            model.FeaturedMediaAlt = asset?.AltText ?? asset?.Title ?? asset?.FileName;
        }
        // Users without content.pages.custom_js never receive the stored script in the model;
        // UpdateAsync likewise leaves the stored script untouched for them.
        if (!model.CanEditCustomJs)
        {
            model.CustomJs = null;
        }

        return model;
    }

    public async Task<PageBuilderContentSummary?> GetBuilderContentAsync(
        Guid pageId,
        Guid translationId,
        CancellationToken cancellationToken = default)
    {
        // Confirms the translation belongs to this page first, so a mismatched page and
        // translation pair yields null instead of a summary.
        var exists = await dbContext.Set<PageTranslation>()
            .AsNoTracking()
            .AnyAsync(
                translation => translation.Id == translationId && translation.PageId == pageId,
                cancellationToken)
            .ConfigureAwait(false);
        return exists
            ? await builderSummarizer.SummarizeAsync(
                pageId,
                translationId,
                preview: true,
                cancellationToken)
                .ConfigureAwait(false)
            : null;
    }

    // ---- Commands ----------------------------------------------------------

    public async Task<Result<Guid>> CreateAsync(PageEditorModel input, string? intent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Everything from slug generation to revision capture runs in this transaction. A failure
        // return before CommitAsync leaves it uncommitted, and disposal at method exit rolls it
        // back.
        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        var editCulture = ResolveEditCulture(input.EditCulture);

        // With no existing page, there is no stored password hash to keep, any chosen media is
        // looked up, and the author has no stored fallback.
        var normalizedResult = await NormalizeAsync(input, existing: null, cancellationToken).ConfigureAwait(false);
        if (normalizedResult.IsFailure)
        {
            return Result.Failure<Guid>(normalizedResult.Error);
        }
        var normalized = normalizedResult.Value!;
        // A null current status marks creation; the publication service derives the allowed target
        // status from intent and RequestedStatus.
        var statusResult = await publication.ResolveTargetStatusAsync(intent, null, input.RequestedStatus, cancellationToken)
            .ConfigureAwait(false);
        if (statusResult.IsFailure)
        {
            return Result.Failure<Guid>(statusResult.Error);
        }
        // Parses the local schedule text for the resolved status; a new page has no earlier
        // schedule to carry over.
        var scheduleResult = publication.ResolveSchedule(statusResult.Value, input.ScheduledAtLocal, existingSchedule: null);
        if (scheduleResult.IsFailure)
        {
            return Result.Failure<Guid>(scheduleResult.Error);
        }

        var page = new Page
        {
            Visibility = normalized.Visibility,
            AuthorId = normalized.AuthorId,
            FeaturedMediaId = normalized.FeaturedMediaId,
            AllowComments = normalized.AllowComments,
            UseBlankCanvas = normalized.UseBlankCanvas,
            HeaderMode = normalized.Header.Mode,
            HeaderPartId = normalized.Header.PartId,
            FooterMode = normalized.Footer.Mode,
            FooterPartId = normalized.Footer.PartId,
            CustomCss = normalized.CustomCss,
            CustomJs = normalized.CanEditCustomJs ? normalized.CustomJs : null
        };
        publication.ApplyStatus(page, statusResult.Value, scheduleResult.Value);
        // SetPassword reads page.Visibility, so it must run after the initializer sets it.
        SetPassword(page, normalized.Password);

        var translation = new PageTranslation
        {
            PageId = page.Id,
            LanguageId = LanguageIdFor(editCulture),
            Culture = editCulture,
            Title = normalized.Title,
            Slug = await slugs.CreateUniqueAsync(editCulture, normalized.SlugBase, excludingPageId: null, cancellationToken).ConfigureAwait(false),
            Body = normalized.Body,
            Seo = normalized.Seo
        };
        page.Translations.Add(translation);
        // Each custom field becomes a metadata row, added both to the page collection and to the
        // context.
        AddCustomFields(page, normalized.CustomFields);
        dbContext.Add(page);

        // Saved before SynchronizePublicStateAsync and revision capture, which work from the
        // persisted page and translation.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await publication.SynchronizePublicStateAsync(page, cancellationToken).ConfigureAwait(false);
        await revisions.CaptureAsync(
            page,
            translation,
            RevisionReason(intent, statusResult.Value, created: true),
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Raised after commit so subscribers see stored data. A null previous status marks the
        // event as new, and a page created already published also raises ContentPublishedEvent.
        await PublishLifecycleAsync(page, editCulture, previousStatus: null, cancellationToken).ConfigureAwait(false);
        return Result.Success(page.Id);
    }

    public async Task<Result> UpdateAsync(PageEditorModel input, string? intent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Loaded with tracking because the page, its translations and its metadata are mutated and
        // saved below.
        var page = await dbContext.Set<Page>()
            .Include(item => item.Translations)
            .Include(item => item.Metadata)
            .FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken)
            .ConfigureAwait(false);
        if (page is null)
        {
            return Result.Failure(new Error("page.not_found", "برگه یافت نشد."));
        }

        var editCulture = ResolveEditCulture(input.EditCulture);
        var translation = page.Translations.FirstOrDefault(item => string.Equals(
            item.Culture,
            editCulture,
            StringComparison.OrdinalIgnoreCase));
        // A posted translation id must be the one for the edit culture; for example, an id from
        // another culture's tab fails with page.translation_missing. With Guid.Empty and no
        // edition for this culture, a new translation is created below.
        if (input.TranslationId != Guid.Empty && translation?.Id != input.TranslationId)
        {
            return Result.Failure(new Error("page.translation_missing", "ترجمهٔ این برگه یافت نشد."));
        }
        // An early token check before any work is done. A malformed or missing token, or one that
        // differs from the stored version, fails as a conflict; the save below checks again at the
        // database.
        var submittedVersion = PageInputRules.ParseRowVersion(input.RowVersion);
        if (submittedVersion is null || !page.RowVersion.SequenceEqual(submittedVersion))
        {
            return Result.Failure(new Error(
                "page.concurrency_conflict",
                "این برگه در پنجره یا نشست دیگری تغییر کرده است. تغییرات را بررسی و دوباره ذخیره کنید."));
        }

        // Opened only after the cheap checks; failure returns past this point leave the
        // transaction uncommitted, and disposal rolls it back.
        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        var normalizedResult = await NormalizeAsync(input, page, cancellationToken).ConfigureAwait(false);
        if (normalizedResult.IsFailure)
        {
            return Result.Failure(normalizedResult.Error);
        }
        var normalized = normalizedResult.Value!;
        var statusResult = await publication.ResolveTargetStatusAsync(
                intent,
                page.Status,
                input.RequestedStatus,
                cancellationToken)
            .ConfigureAwait(false);
        if (statusResult.IsFailure)
        {
            return Result.Failure(statusResult.Error);
        }
        var scheduleResult = publication.ResolveSchedule(
            statusResult.Value,
            input.ScheduledAtLocal,
            page.ScheduledForUtc);
        if (scheduleResult.IsFailure)
        {
            return Result.Failure(scheduleResult.Error);
        }

        if (translation is not null)
        {
            // Captured before any field is changed, so this revision records the edition as it was
            // stored.
            await revisions.CaptureAsync(page, translation, PageRevisionReason.Updated, cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            // First save of this culture's edition: the translation is added to the context and to
            // the page's collection.
            translation = new PageTranslation
            {
                PageId = page.Id,
                LanguageId = LanguageIdFor(editCulture),
                Culture = editCulture,
                Title = normalized.Title,
                Slug = await slugs.CreateUniqueAsync(editCulture, normalized.SlugBase, page.Id, cancellationToken)
                    .ConfigureAwait(false)
            };
            dbContext.Add(translation);
            page.Translations.Add(translation);
        }

        translation.Title = normalized.Title;
        // The slug is recomputed on every save, with page.Id passed as the page to exclude from
        // the uniqueness check.
        translation.Slug = await slugs.CreateUniqueAsync(
                editCulture,
                normalized.SlugBase,
                page.Id,
                cancellationToken)
            .ConfigureAwait(false);
        translation.Body = normalized.Body;
        translation.Seo = normalized.Seo;
        page.Visibility = normalized.Visibility;
        page.AuthorId = normalized.AuthorId;
        page.FeaturedMediaId = normalized.FeaturedMediaId;
        page.AllowComments = normalized.AllowComments;
        page.UseBlankCanvas = normalized.UseBlankCanvas;
        page.HeaderMode = normalized.Header.Mode;
        page.HeaderPartId = normalized.Header.PartId;
        page.FooterMode = normalized.Footer.Mode;
        page.FooterPartId = normalized.Footer.PartId;
        page.CustomCss = normalized.CustomCss;
        // Without the custom JS permission, the stored script is left as it was rather than
        // cleared.
        if (normalized.CanEditCustomJs)
        {
            page.CustomJs = normalized.CustomJs;
        }
        // Switching away from password protection clears the hash. Staying protected with a blank
        // password keeps the existing hash.
        SetPassword(page, normalized.Password);
        // Read before ApplyStatus overwrites it, because the lifecycle events compare old and new
        // status.
        var previousStatus = page.Status;
        publication.ApplyStatus(page, statusResult.Value, scheduleResult.Value);
        ReplaceCustomFields(page, normalized.CustomFields);
        // Builder documents are published only when the target status is Published. Their failure
        // returns before saving, so the transaction rolls back every change.
        if (statusResult.Value == PageStatus.Published)
        {
            var portableResult = await publication.PublishBuilderDocumentsAsync(page, cancellationToken)
                .ConfigureAwait(false);
            if (portableResult.IsFailure)
            {
                return portableResult;
            }
        }

        // Sets the token EF compares in its UPDATE to the version the editor loaded. If another
        // write landed after the check above, the save affects no row and raises
        // DbUpdateConcurrencyException.
        dbContext.Entry(page).Property(item => item.RowVersion).OriginalValue = submittedVersion;
        try
        {
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            return Result.Failure(new Error(
                "page.concurrency_conflict",
                "این برگه هم‌زمان توسط کاربر دیگری تغییر کرد. تغییرات را بررسی و دوباره ذخیره کنید."));
        }

        // Runs after the save so it works from the stored state. The second revision carries the
        // reason derived from the intent.
        await publication.SynchronizePublicStateAsync(page, cancellationToken).ConfigureAwait(false);
        await revisions.CaptureAsync(
            page,
            translation,
            RevisionReason(intent, statusResult.Value, created: false),
            cancellationToken).ConfigureAwait(false);
        // Any autosaved draft for this edition is dropped once the real save has succeeded.
        await autosaves.DiscardAsync(translation.Id, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await PublishLifecycleAsync(page, editCulture, previousStatus, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }
    public async Task<Result> SetPublishedAsync(Guid id, bool published, CancellationToken cancellationToken = default)
    {
        // Toggles publication outside the editor. There is no RowVersion check or explicit
        // transaction here, and passing a null schedule clears any pending schedule.
        var page = await dbContext.Set<Page>()
            .Include(item => item.Translations)
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (page is null)
        {
            return Result.Failure(new Error("page.not_found", "برگه یافت نشد."));
        }

        // The toggle maps to the "publish" or "unpublish" intent, with Published or Draft as the
        // requested status; the publication service may still refuse it.
        var statusResult = await publication.ResolveTargetStatusAsync(
                published ? "publish" : "unpublish",
                page.Status,
                published ? PageStatus.Published : PageStatus.Draft,
                cancellationToken)
            .ConfigureAwait(false);
        if (statusResult.IsFailure)
        {
            return Result.Failure(statusResult.Error);
        }
        var previousStatus = page.Status;
        publication.ApplyStatus(page, statusResult.Value, scheduledForUtc: null);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await publication.SynchronizePublicStateAsync(page, cancellationToken).ConfigureAwait(false);
        // The sitemap cache tag is evicted because the set of public pages may have changed.
        await cacheInvalidator.EvictAsync(new[] { "seo:sitemap" }, cancellationToken).ConfigureAwait(false);
        // No edit culture exists on this path, so the request's current culture is reported in the
        // events.
        await PublishLifecycleAsync(
                page,
                cultureContext.CurrentCulture,
                previousStatus,
                cancellationToken)
            .ConfigureAwait(false);
        return Result.Success();
    }

    private async Task PublishLifecycleAsync(
        Page page,
        string culture,
        PageStatus? previousStatus,
        CancellationToken cancellationToken)
    {
        // ContentSavedEvent is raised on every call; IsNew is true only when previousStatus is
        // null, which happens on creation.
        await events.PublishAsync(new ContentSavedEvent("page", page.Id)
        {
            Culture = culture,
            IsNew = previousStatus is null,
            Status = page.Status.ToString(),
            PreviousStatus = previousStatus?.ToString()
        }, cancellationToken).ConfigureAwait(false);

        // Publish and unpublish events fire only on a transition. Draft to Published raises
        // ContentPublishedEvent, Published to Draft raises ContentUnpublishedEvent, and Published
        // to Published raises neither.
        if (page.Status == PageStatus.Published && previousStatus != PageStatus.Published)
        {
            await events.PublishAsync(new ContentPublishedEvent("page", page.Id)
            {
                Culture = culture
            }, cancellationToken).ConfigureAwait(false);
        }
        else if (previousStatus == PageStatus.Published && page.Status != PageStatus.Published)
        {
            await events.PublishAsync(new ContentUnpublishedEvent("page", page.Id)
            {
                Culture = culture
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creation always gives Created; otherwise the intent decides. For example, "change-status"
    /// with target Scheduled gives Scheduled, any other "change-status" gives StatusChanged, and an
    /// unknown or null intent gives Updated.
    /// </summary>
    private static PageRevisionReason RevisionReason(
        string? intent,
        PageStatus status,
        bool created)
    {
        if (created)
        {
            return PageRevisionReason.Created;
        }

        return intent switch
        {
            "publish" => PageRevisionReason.Published,
            "schedule" => PageRevisionReason.Scheduled,
            "change-status" when status == PageStatus.Scheduled => PageRevisionReason.Scheduled,
            "change-status" => PageRevisionReason.StatusChanged,
            _ => PageRevisionReason.Updated
        };
    }

    // ---- Normalization -----------------------------------------------------

    private async Task<Result<NormalizedPageInput>> NormalizeAsync(
        PageEditorModel input,
        Page? existing,
        CancellationToken cancellationToken)
    {
        // The enum is checked because a posted numeric value can fall outside its defined members.
        if (!Enum.IsDefined(input.Visibility))
        {
            return Result.Failure<NormalizedPageInput>(
                new Error("page.visibility_invalid", "نوع دسترسی برگه معتبر نیست."));
        }

        // The title is trimmed and must be 1 to 400 characters; an all-space title fails as
        // missing.
        var title = (input.Title ?? string.Empty).Trim();
        if (title.Length == 0)
        {
            return Result.Failure<NormalizedPageInput>(new Error("page.title_required", "عنوان برگه الزامی است."));
        }
        if (title.Length > 400)
        {
            return Result.Failure<NormalizedPageInput>(new Error("page.title_too_long", "عنوان برگه بیش از حد طولانی است."));
        }

        // The body is sanitized before the length check, so MaxBodyChars applies to the stored
        // HTML.
        var body = sanitizer.Sanitize(input.Body);
        if (body?.Length > PageEditorModel.MaxBodyChars)
        {
            return Result.Failure<NormalizedPageInput>(new Error("page.body_too_long", "حجم محتوای برگه بیش از حد مجاز است."));
        }

        // Password is accepted only for protected pages; public/private pages must not retain a submitted password.
        var password = input.Visibility == PageVisibility.PasswordProtected ? input.Password?.Trim() : null;
        // When a password is given it must be 8 to 128 characters after trimming; for example,
        // "abc" fails. An empty password passes this check.
        if (password is { Length: > 0 } && (password.Length < 8 || password.Length > 128))
        {
            return Result.Failure<NormalizedPageInput>(new Error("page.password_invalid", "رمز برگه باید بین ۸ تا ۱۲۸ نویسه باشد."));
        }
        // A protected page must end up with a hash, either a new password or one already stored; a
        // page newly switched to protected with a blank password fails.
        if (input.Visibility == PageVisibility.PasswordProtected
            && string.IsNullOrEmpty(password)
            && existing?.PasswordHash is null)
        {
            return Result.Failure<NormalizedPageInput>(
                new Error("page.password_required", "برای برگهٔ رمزدار یک رمز عبور تعیین کنید."));
        }

        // Featured media starts from the stored value. Removal clears it, and only an id that
        // differs from the stored one is looked up. For example, posting the stored id A keeps A
        // without a lookup, posting B requires the provider to find B, and posting nothing keeps
        // A.
        var featuredMediaId = existing?.FeaturedMediaId;
        if (input.RemoveFeaturedMedia)
        {
            featuredMediaId = null;
        }
        else if (input.FeaturedMediaId is { } candidateId && candidateId != existing?.FeaturedMediaId)
        {
            if (_mediaProvider is null
                || await _mediaProvider.FindAsync(candidateId, cancellationToken).ConfigureAwait(false) is null)
            {
                return Result.Failure<NormalizedPageInput>(new Error(
                    "page.featured_media_invalid",
                    "تصویر شاخص انتخاب‌شده معتبر نیست."));
            }
            featuredMediaId = candidateId;
        }
        var customFieldsResult = NormalizeCustomFields(input.CustomFields);
        if (customFieldsResult.IsFailure)
        {
            return Result.Failure<NormalizedPageInput>(customFieldsResult.Error);
        }
        // The posted author is resolved with the stored author passed alongside; a failure stops
        // the save.
        var authorResult = await authors.ResolveAsync(input.AuthorId, existing?.AuthorId, cancellationToken)
            .ConfigureAwait(false);
        if (authorResult.IsFailure)
        {
            return Result.Failure<NormalizedPageInput>(authorResult.Error);
        }
        var seoResult = input.Seo.Normalize();
        if (seoResult.IsFailure)
        {
            return Result.Failure<NormalizedPageInput>(seoResult.Error);
        }
        // The permission is checked again here rather than taken from the posted model's
        // CanEditCustomJs.
        var canEditCustomJs = await permissionChecker.IsGrantedAsync(
            "content.pages.custom_js",
            cancellationToken).ConfigureAwait(false);
        var customJs = input.CustomJs?.Trim();
        // Header and footer choices are each validated against their part kind. When both fail,
        // the header error is reported.
        var headerChoice = await layout.NormalizeAsync(
                input.HeaderMode,
                input.HeaderPartId,
                SiteLayoutPartKind.Header,
                cancellationToken)
            .ConfigureAwait(false);
        var footerChoice = await layout.NormalizeAsync(
                input.FooterMode,
                input.FooterPartId,
                SiteLayoutPartKind.Footer,
                cancellationToken)
            .ConfigureAwait(false);
        if (headerChoice.IsFailure || footerChoice.IsFailure)
        {
            return Result.Failure<NormalizedPageInput>(headerChoice.IsFailure
                ? headerChoice.Error
                : footerChoice.Error);
        }

        // The slug base comes from the posted slug and the title, and the CSS is sanitized. The
        // script is trimmed and capped at 100,000 characters, so a 150,000-character script keeps
        // its first 100,000, and an empty one becomes null.
        return Result.Success(new NormalizedPageInput(
            title,
            slugs.NormalizeBase(input.Slug, title),
            body,
            input.Visibility,
            password,
            input.AllowComments,
            featuredMediaId,
            authorResult.Value,
            input.UseBlankCanvas,
            Zenvavel.Framework.Web.Content.CssSanitizer.Sanitize(input.CustomCss),
            string.IsNullOrEmpty(customJs) ? null : customJs[..Math.Min(customJs.Length, 100_000)],
            canEditCustomJs,
            headerChoice.Value!,
            footerChoice.Value!,
            customFieldsResult.Value!,
            seoResult.Value!));
    }

    /// <summary>
    /// Filtering keeps the registry's order. Panels without RequiredPermission are always kept, and
    /// the others only when the permission is granted.
    /// </summary>
    private async Task<IReadOnlyList<PostEditorPanelDescriptor>> GetAllowedPanelsAsync(
        PostEditorPanelPlacement placement,
        CancellationToken cancellationToken)
    {
        var allowed = new List<PostEditorPanelDescriptor>();
        foreach (var panel in panels.GetPanels("page", placement))
        {
            if (panel.RequiredPermission is null
                || await permissionChecker.IsGrantedAsync(panel.RequiredPermission, cancellationToken)
                    .ConfigureAwait(false))
            {
                allowed.Add(panel);
            }
        }
        return allowed;
    }

    /// <summary>
    /// Rows with both key and value blank are dropped before counting, so empty form rows don't
    /// count toward MaxCustomFields.
    /// </summary>
    private static Result<IReadOnlyList<NormalizedCustomField>> NormalizeCustomFields(
        IReadOnlyCollection<PageCustomFieldModel> fields)
    {
        var rows = fields
            .Where(field => field is not null && (!string.IsNullOrWhiteSpace(field.Key) || !string.IsNullOrWhiteSpace(field.Value)))
            .ToList();
        if (rows.Count > PageEditorModel.MaxCustomFields)
        {
            return Result.Failure<IReadOnlyList<NormalizedCustomField>>(
                new Error("page.custom_fields_limit", "حداکثر ۵۰ فیلد سفارشی مجاز است."));
        }

        var normalized = new List<NormalizedCustomField>(rows.Count);
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var key = row.Key?.Trim();
            // Each key is trimmed and must be 1 to 128 characters, start with an ASCII letter, and
            // contain only ASCII letters, digits, '-', '_' or '.'. For example, "seo.title"
            // passes, while "1abc" and "a b" fail. A row with a value but a blank key fails here.
            if (string.IsNullOrEmpty(key)
                || key.Length > 128
                || !char.IsAsciiLetter(key[0])
                || key.Any(character => !char.IsAsciiLetterOrDigit(character)
                    && character is not '-' and not '_' and not '.'))
            {
                return Result.Failure<IReadOnlyList<NormalizedCustomField>>(
                    new Error("page.custom_field_key_invalid", "نام فیلد سفارشی باید با حرف انگلیسی شروع شود و فقط شامل حروف، عدد، خط تیره، زیرخط یا نقطه باشد."));
            }
            // Duplicates are found without regard to case, so "Color" and "color" in one
            // submission fail.
            if (!keys.Add(key))
            {
                return Result.Failure<IReadOnlyList<NormalizedCustomField>>(
                    new Error("page.custom_field_duplicate", $"فیلد سفارشی «{key}» تکراری است."));
            }

            var value = row.Value?.Trim() ?? string.Empty;
            if (value.Length > PageEditorModel.MaxCustomFieldValueChars)
            {
                return Result.Failure<IReadOnlyList<NormalizedCustomField>>(
                    new Error("page.custom_field_value_too_long", $"مقدار فیلد «{key}» بیش از حد طولانی است."));
            }
            normalized.Add(new NormalizedCustomField(key, value));
        }

        return Result.Success<IReadOnlyList<NormalizedCustomField>>(normalized);
    }

    /// <summary>
    /// Posted fields are matched to existing editable rows by case-insensitive key. A matched row
    /// keeps its stored key casing and gets the new value, and it is taken out of the leftover
    /// list. Unmatched fields become new rows, and leftovers are deleted. Protected or
    /// translation-scoped rows are never touched.
    /// </summary>
    private void ReplaceCustomFields(Page page, IReadOnlyList<NormalizedCustomField> fields)
    {
        var existing = page.Metadata
            .Where(metadata => metadata.Owner == CustomFieldOwner
                && !metadata.PageTranslationId.HasValue
                && !metadata.IsProtected)
            .ToList();
        foreach (var field in fields)
        {
            var key = field.Key;
            var value = field.Value;
            var metadata = existing.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (metadata is not null)
            {
                metadata.ValueJson = JsonSerializer.Serialize(value);
                existing.Remove(metadata);
                continue;
            }

            metadata = new PageMetadata
            {
                PageId = page.Id,
                Owner = CustomFieldOwner,
                Key = key,
                ValueJson = JsonSerializer.Serialize(value),
                IsProtected = false
            };
            page.Metadata.Add(metadata);
            dbContext.Add(metadata);
        }

        // Remove rows explicitly so tracked state is deterministic before insert/update/delete commands are generated.
        dbContext.RemoveRange(existing);
        // The rows are also removed from the page collection so it matches the tracked state for
        // the rest of the request.
        foreach (var metadata in existing)
        {
            page.Metadata.Remove(metadata);
        }
    }

    /// <summary>
    /// Used at creation, when no rows exist yet, so each field is added without matching.
    /// </summary>
    private void AddCustomFields(Page page, IReadOnlyList<NormalizedCustomField> fields)
    {
        foreach (var field in fields)
        {
            var metadata = new PageMetadata
            {
                PageId = page.Id,
                Owner = CustomFieldOwner,
                Key = field.Key,
                ValueJson = JsonSerializer.Serialize(field.Value),
                IsProtected = false
            };
            page.Metadata.Add(metadata);
            dbContext.Add(metadata);
        }
    }

    /// <summary>
    /// A page that isn't password protected always loses its hash. A protected page gets a new hash
    /// only when a non-empty password is given; otherwise the existing hash stays.
    /// </summary>
    private void SetPassword(Page page, string? plaintext)
    {
        if (page.Visibility != PageVisibility.PasswordProtected)
        {
            page.PasswordHash = null;
        }
        else if (!string.IsNullOrEmpty(plaintext))
        {
            page.PasswordHash = passwordHasher.HashPassword(page, plaintext);
        }
    }

    /// <summary>
    /// Returns the configured code's own casing. For example, "FA" resolves to the stored code when
    /// one matches regardless of case, and an unknown or blank culture resolves to the default
    /// code.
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
    /// Resolves a culture code to its language id; a code with no configured language falls back to
    /// the default language's id.
    /// </summary>
    private Guid LanguageIdFor(string culture)
    {
        var match = cultureContext.Languages.FirstOrDefault(item =>
            string.Equals(item.Code, culture, StringComparison.OrdinalIgnoreCase));
        return match?.Id ?? cultureContext.DefaultLanguage.Id;
    }

    /// <summary>
    /// One tab per configured language, in configured order, flagged as translated and as the tab
    /// being edited. Stored translations in cultures that aren't configured get no tab.
    /// </summary>
    private IReadOnlyList<PageTranslationTab> BuildTabs(IEnumerable<string> existingCultures, string currentCulture)
    {
        var existing = existingCultures.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tabs = new List<PageTranslationTab>();
        tabs.AddRange(cultureContext.Languages.Select(language => new PageTranslationTab(
            language.Code,
            language.NativeName,
            existing.Contains(language.Code),
            string.Equals(language.Code, currentCulture, StringComparison.OrdinalIgnoreCase))));
        return tabs;
    }

    /// <summary>
    /// Values are stored as JSON. A JSON string is unwrapped, so "\"blue\"" shows as blue. Other
    /// JSON shows as its raw text, so 42 stays 42. Text that isn't valid JSON is shown unchanged.
    /// </summary>
    private static string ReadCustomFieldValue(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.String
                ? document.RootElement.GetString() ?? string.Empty
                : document.RootElement.GetRawText();
        }
        catch (JsonException)
        {
            return json;
        }
    }

    /// <summary>
    /// Holds a validated key and its trimmed value.
    /// </summary>
    private sealed record NormalizedCustomField(string Key, string Value);

    /// <summary>
    /// Carries the values NormalizeAsync has checked into CreateAsync and UpdateAsync, so those
    /// methods never read the raw posted model for these fields.
    /// </summary>
    private sealed record NormalizedPageInput(
        string Title,
        string SlugBase,
        string? Body,
        PageVisibility Visibility,
        string? Password,
        bool AllowComments,
        Guid? FeaturedMediaId,
        Guid AuthorId,
        bool UseBlankCanvas,
        string? CustomCss,
        string? CustomJs,
        bool CanEditCustomJs,
        SiteLayoutPartChoice Header,
        SiteLayoutPartChoice Footer,
        IReadOnlyList<NormalizedCustomField> CustomFields,
        Zenvavel.Framework.Core.Seo.SeoMetadata Seo);
}
