/*
 * Builds, validates and saves the admin editor model for posts of any registered post type. The
 * read path (CreateModelAsync or GetForEditAsync) fills a PostEditorModel, and PrepareAsync then
 * adds options, permissions, author choices and taxonomy groups. The same PrepareAsync call
 * redisplays a submitted form. On the write path, CreateAsync and UpdateAsync first run
 * NormalizeAsync, which turns the raw form into a NormalizedPostInput whose fields already respect
 * the post type's supported features. They then save the post, translation, custom fields,
 * taxonomy links and a revision in one database transaction, and publish lifecycle events only
 * after commit.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Events;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Content.Services;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Settings;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Scoped editor service that coordinates the post-related collaborators and the database context.
/// Every write goes through dbContext inside a transaction that this class opens.
/// </summary>
public sealed class PostEditorService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    IPostTypeRegistry postTypes,
    IPostEditorPanelRegistry panels,
    IPermissionChecker permissionChecker,
    IEnumerable<IWidgetMediaProvider> mediaProviders,
    IPasswordHasher<Post> passwordHasher,
    RichContentSanitizer sanitizer,
    PostAuthorService authors,
    PostSlugService slugs,
    PostPublicationService publication,
    PostRevisionService revisions,
    PostAutosaveService autosaves,
    ContentLayoutChoiceNormalizer layout,
    ISettingsService settings,
    IEventPublisher events,
    IEnumerable<IContentTaxonomyService> taxonomyServices)
{
    /// <summary>
    /// Owner tag on the metadata rows this editor reads and writes as custom fields. Rows with any
    /// other owner, rows tied to a translation and protected rows are never shown or replaced here.
    /// </summary>
    private const string CustomFieldOwner = "platform";
    /// <summary>
    /// Only the first registered media provider is used. When none is registered, this is null: any
    /// new featured media id is then rejected, and no preview URL is resolved.
    /// </summary>
    private readonly IWidgetMediaProvider? _mediaProvider = mediaProviders.FirstOrDefault();
    /// <summary>
    /// First registered taxonomy service, or null. Post types that declare taxonomies fail, or
    /// throw in PrepareAsync, when it is missing.
    /// </summary>
    private readonly IContentTaxonomyService? _taxonomy = taxonomyServices.FirstOrDefault();

    /// <summary>
    /// Returns null when no admin-visible post type exists. Otherwise returns a blank draft in the
    /// default language.
    /// </summary>
    public async Task<PostEditorModel?> CreateModelAsync(string? requestedPostType, CancellationToken cancellationToken = default)
    {
        // Falls back to the first admin-visible type when the requested name is blank, unknown or
        // hidden from admin.
        var descriptor = ResolveAdminPostType(requestedPostType);
        if (descriptor is null)
        {
            return null;
        }

        // Defaults for a new draft: public visibility, standard format, comments on only if the
        // type supports them, and the current user as author. AuthorId is Guid.Empty when no user
        // id is available, and PrepareAsync retries filling it.
        var m = new PostEditorModel
        {
            PostType = descriptor.SystemName,
            EditCulture = cultureContext.DefaultLanguage.Code,
            Status = PostStatus.Draft,
            RequestedStatus = PostStatus.Draft,
            Visibility = PostVisibility.Public,
            Format = "standard",
            AllowComments = descriptor.Supports(PostTypeFeatures.Comments),
            AuthorId = authors.CurrentUserId ?? Guid.Empty,
            AuthorDisplayName = authors.CurrentUserName
        };

        return await PrepareAsync(m, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads a post without tracking for display. The requested culture may not have a translation
    /// yet; in that case the title, slug, body and excerpt stay null and TranslationExists is
    /// false.
    /// </summary>
    public async Task<PostEditorModel?> GetForEditAsync(Guid id, string? culture = null, CancellationToken cancellationToken = default)
    {
        // Unknown or blank cultures become the default language, so the edit culture always names
        // a configured language.
        var editCulture = ResolveEditCulture(culture);
        var post = await dbContext.Set<Post>().AsNoTracking().Include(item => item.Translations).Include(item => item.Metadata).FirstOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (post is null)
        {
            return null;
        }

        var descriptor = postTypes.Find(post.PostType);
        // Culture codes are compared case-insensitively. For example, a stored "FA" matches an
        // edit culture of "fa".
        var translation = post.Translations.FirstOrDefault(item => string.Equals(item.Culture, editCulture, StringComparison.OrdinalIgnoreCase));
        if (descriptor is null)
        {
            return null;
        }

        var m = new PostEditorModel
        {
            Id = post.Id,
            TranslationId = translation?.Id ?? Guid.Empty,
            RowVersion = Convert.ToBase64String(post.RowVersion),
            PostType = post.PostType,
            Title = translation?.Title,
            Slug = translation?.Slug,
            Body = translation?.Body,
            Excerpt = translation?.Excerpt,
            Seo = SeoEditorModel.From(translation?.Seo ?? new SeoMetadata()),
            EditCulture = editCulture,
            TranslationExists = translation is not null,
            Languages = BuildTabs(post.Translations.Select(item => item.Culture), editCulture),
            Status = post.Status,
            RequestedStatus = post.Status,
            Visibility = post.Visibility,
            HasPassword = post.PasswordHash is not null,
            IsSticky = post.IsSticky,
            HeaderMode = post.HeaderMode,
            HeaderPartId = post.HeaderPartId,
            FooterMode = post.FooterMode,
            FooterPartId = post.FooterPartId,
            AllowComments = post.AllowComments,
            Format = post.Format,
            FeaturedMediaId = post.FeaturedMediaId,
            AuthorId = post.AuthorId,
            CustomFields = post.Metadata
                .Where(metadata => metadata.Owner == CustomFieldOwner && metadata.PostTranslationId is null && !metadata.IsProtected)
                .OrderBy(metadata => metadata.Key)
                .Select(metadata => new PostCustomFieldModel
                {
                    Key = metadata.Key,
                    Value = ReadCustomFieldValue(metadata.ValueJson)
                })
                .ToList(),
            CreatedOnUtc = post.CreatedOnUtc,
            ModifiedOnUtc = post.ModifiedOnUtc,
            PublishedOnUtc = post.PublishedOnUtc,
            ScheduledForUtc = post.ScheduledForUtc,
            ScheduledAtLocal = PersianDate.Format(post.ScheduledForUtc, true)
        };

        // PrepareAsync can still return null here, for example when the post's type is no longer
        // shown in admin.
        return await PrepareAsync(m, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by first display and by redisplay after a failed save. Server-owned values (status,
    /// timestamps, password flag, translation identity) are reloaded from the database, while
    /// user-entered values on the model are kept. Returns null, through the null-forgiving
    /// operator, when the post type is unknown or hidden or the post no longer exists, so callers
    /// must check for null.
    /// </summary>
    public async Task<PostEditorModel> PrepareAsync(PostEditorModel model, bool refreshConcurrencyToken, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        var descriptor = postTypes.Find(model.PostType);
        if (descriptor is null || !descriptor.ShowInAdmin)
        {
            return null!;
        }

        model.Descriptor = descriptor;
        // Normalizes a submitted culture again, because a posted form can carry any value.
        model.EditCulture = ResolveEditCulture(model.EditCulture);
        // Post type choices follow the registry's Order value and include only admin-visible
        // types.
        model.PostTypes = postTypes.All.Where(item => item.ShowInAdmin).OrderBy(item => item.Order)
            .Select(item => new PostTypeOption(item.SystemName, item.SingularDisplayName, item.Description)).ToArray();
        // Panels are filtered per placement by their required permission, checked for the current
        // user.
        model.MainPanels = await GetAllowedPanelsAsync(model.Descriptor.SystemName, PostEditorPanelPlacement.Main, cancellationToken).ConfigureAwait(false);
        model.SidebarPanels = await GetAllowedPanelsAsync(model.Descriptor.SystemName, PostEditorPanelPlacement.Sidebar, cancellationToken).ConfigureAwait(false);
        // Decides whether a submitted author can override the stored one below. Types without
        // authorship pass false.
        bool canAssignAuthor = await authors.CanAssignAsync(model.Descriptor.Supports(PostTypeFeatures.Authorship), cancellationToken).ConfigureAwait(false);
        model.LayoutParts = await layout.GetOptionsAsync(cancellationToken).ConfigureAwait(false);
        model.CanPublish = await publication.CanPublishAsync(cancellationToken).ConfigureAwait(false);
        if (!model.IsNew)
        {
            // Projects only the server-owned columns plus translation ids and cultures, so a
            // redisplayed form does not need to reload bodies or metadata.
            var existing = await dbContext.Set<Post>().AsNoTracking()
                .Where(post => post.Id == model.Id)
                .Select(post => new
                {
                    post.Status,
                    post.AuthorId,
                    post.PasswordHash,
                    post.CreatedOnUtc,
                    post.ModifiedOnUtc,
                    post.PublishedOnUtc,
                    post.ScheduledForUtc,
                    post.RowVersion,
                    Translations = post.Translations.Select(translation => new { translation.Id, translation.Culture }).ToList()
                })
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            if (existing is null)
            {
                return null!;
            }

            // The stored status always wins over anything posted. Changes go through
            // RequestedStatus and the publication service instead.
            model.Status = existing.Status;
            model.HasPassword = existing.PasswordHash is not null;
            // A post keeps its stored author unless the current user may assign authors and
            // actually chose one. For example, a non-assigning user who posts another author id
            // still sees the stored author.
            if (!canAssignAuthor || model.AuthorId == Guid.Empty)
            {
                model.AuthorId = existing.AuthorId;
            }

            model.CreatedOnUtc = existing.CreatedOnUtc;
            model.ModifiedOnUtc = existing.ModifiedOnUtc;
            model.PublishedOnUtc = existing.PublishedOnUtc;
            model.ScheduledForUtc = existing.ScheduledForUtc;
            // A schedule the user typed is echoed back unchanged, so a validation error does not
            // erase it. Only a blank field is refilled from the stored UTC time.
            model.ScheduledAtLocal = string.IsNullOrWhiteSpace(model.ScheduledAtLocal) ? PersianDate.Format(existing.ScheduledForUtc, true) : model.ScheduledAtLocal;
            // An undefined enum value, such as a tampered form field, falls back to the stored
            // status instead of being shown.
            if (!Enum.IsDefined(model.RequestedStatus))
            {
                model.RequestedStatus = existing.Status;
            }

            // A refreshed editor must echo the token that was actually read for
            // this response. Rebuilding it from an unrelated later write makes
            // an otherwise valid resubmission fail with a false conflict.
            if (refreshConcurrencyToken || string.IsNullOrWhiteSpace(model.RowVersion))
            {
                model.RowVersion = Convert.ToBase64String(existing.RowVersion);
            }

            // Translation identity is recomputed for the possibly changed edit culture. Switching
            // language tabs on redisplay then points at that language's translation, or at none.
            var translation = existing.Translations.FirstOrDefault(item => string.Equals(item.Culture, model.EditCulture, StringComparison.OrdinalIgnoreCase));
            model.TranslationExists = translation is not null;
            model.TranslationId = translation?.Id ?? Guid.Empty;
            model.Languages = BuildTabs(existing.Translations.Select(item => item.Culture), model.EditCulture);
            // Revision count and autosave notice are keyed by translation id, so a culture without
            // a translation gets neither.
            if (model.TranslationExists)
            {
                model.RevisionCount = await revisions.CountAsync(model.TranslationId, cancellationToken).ConfigureAwait(false);
                model.Autosave = await autosaves.GetNoticeAsync(model.TranslationId, existing.ModifiedOnUtc, existing.RowVersion, cancellationToken).ConfigureAwait(false);
            }
        }
        else if (model.AuthorId == Guid.Empty)
        {
            model.AuthorId = authors.CurrentUserId ?? Guid.Empty;
        }

        // Content path root for the edit culture, built from an empty relative path.
        model.UrlPrefix = cultureContext.BuildContentPath(model.EditCulture, string.Empty);
        // A null slug yields a path ending in "/". For example, route prefix "blog" with slug
        // "hello" passes "blog/hello" to BuildContentPath.
        model.PublicPath = cultureContext.BuildContentPath(model.EditCulture, $"{model.Descriptor.RoutePrefix}/{model.Slug}");
        // Runs after AuthorId is settled above, so the selected display name matches the author
        // that will be shown.
        var authorOptions = await authors.GetOptionsAsync(model.AuthorId, model.Descriptor.Supports(PostTypeFeatures.Authorship), cancellationToken).ConfigureAwait(false);
        model.CanAssignAuthor = authorOptions.CanAssign;
        model.Authors = authorOptions.Authors;
        model.AuthorDisplayName = authorOptions.SelectedDisplayName;
        var editorial = await settings.GetAsync<PostEditorialSettings>(cancellationToken).ConfigureAwait(false);
        model.AutosaveIntervalSeconds = editorial.AutosaveIntervalSeconds;
        // Taxonomy groups are rebuilt only for types that declare taxonomies; every other type
        // gets an empty list.
        if (model.Descriptor.Taxonomies.Count > 0)
        {
            if (_taxonomy is null)
            {
                // Unlike NormalizeAsync, which returns a failure for the same gap, the editor
                // cannot be rendered without this service, so it throws.
                throw new InvalidOperationException("A registered post type requires taxonomies, but no content taxonomy service is available.");
            }

            // Submitted groups are keyed case-insensitively by system name. When a name repeats,
            // the first group wins, and groups with blank names are dropped.
            var submitted = model.Taxonomies.Where(item => !string.IsNullOrWhiteSpace(item.SystemName))
                .GroupBy(item => item.SystemName!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Existing posts pass their id so the service can report the stored selections. New
            // posts pass null.
            var groups = await _taxonomy.GetEditorGroupsAsync(
                model.Descriptor.Taxonomies,
                "post",
                model.IsNew ? null : model.Id,
                model.EditCulture,
                cancellationToken).ConfigureAwait(false);
            // Groups follow the service's order and definitions; submitted groups that the service
            // does not return are discarded.
            model.Taxonomies = groups.Select(group =>
            {
                // When the form submitted this group, its selection and typed new terms are echoed
                // back. Otherwise the stored selection from the service is used.
                submitted.TryGetValue(group.SystemName, out var selected);
                return new PostTaxonomyEditorModel
                {
                    SystemName = group.SystemName,
                    DisplayName = group.DisplayName,
                    IsHierarchical = group.IsHierarchical,
                    CanCreateTerms = group.CanCreateTerms,
                    Terms = group.Terms,
                    SelectedTermIds = selected?.SelectedTermIds.Distinct().ToList() ?? group.SelectedTermIds.ToList(),
                    NewTerms = selected?.NewTerms,
                    NewTermParentId = selected?.NewTermParentId
                };
            }).ToList();
        }
        else
        {
            model.Taxonomies = [];
        }

        // Preview data is fetched only when media is kept, an id is present and a provider exists.
        // An id the provider cannot find leaves the URL and alt text null.
        if (!model.RemoveFeaturedMedia && model.FeaturedMediaId is { } candidateId && _mediaProvider is not null)
        {
            var asset = await _mediaProvider.FindAsync(candidateId, cancellationToken).ConfigureAwait(false);
            model.FeaturedMediaUrl = asset?.Url;
            // Alt text falls back from the asset's alt text to its title, then to its file name.
            model.FeaturedMediaAlt = asset?.AltText ?? asset?.Title ?? asset?.FileName;
        }

        return model;
    }

    /// <summary>
    /// Validates and inserts a new post with its first translation. Every failure after the
    /// transaction opens returns without committing, so the disposal in the finally block discards
    /// partial writes.
    /// </summary>
    public async Task<Result<Guid>> CreateAsync(PostEditorModel input, string? intent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var descriptor = postTypes.Find(input.PostType);
        // Checked before opening a transaction, so an invalid type costs no database work.
        if (descriptor is null || !descriptor.ShowInAdmin) return Result.Failure<Guid>(new Error("post.type_invalid", "نوع مطلب معتبر نیست."));
        var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var editCulture = ResolveEditCulture(input.EditCulture);
            // Passing null as the existing post means no stored password, format, media or author
            // can be inherited. A password-protected post therefore needs a password here.
            var normalizedResult = await NormalizeAsync(input, descriptor, null, editCulture, cancellationToken).ConfigureAwait(false);
            if (normalizedResult.IsFailure) return Result.Failure<Guid>(normalizedResult.Error);
            var normalized = normalizedResult.Value;
            // A null current status tells the publication service this is a first save. The intent
            // and requested status then decide the target status.
            var statusResult = await publication.ResolveTargetStatusAsync(intent, null, input.RequestedStatus, cancellationToken).ConfigureAwait(false);
            if (statusResult.IsFailure) return Result.Failure<Guid>(statusResult.Error);
            var scheduleResult = publication.ResolveSchedule(statusResult.Value, input.ScheduledAtLocal, null);
            if (scheduleResult.IsFailure) return Result.Failure<Guid>(scheduleResult.Error);
            // Unlike UpdateAsync, every field is assigned directly. NormalizeAsync has already
            // reduced unsupported features to defaults (an empty title, a null body, sticky and
            // comments off).
            var post = new Post { PostType = descriptor.SystemName, Visibility = normalized.Visibility, AuthorId = normalized.AuthorId, FeaturedMediaId = normalized.FeaturedMediaId, Format = normalized.Format, IsSticky = normalized.IsSticky, AllowComments = normalized.AllowComments, HeaderMode = normalized.Header.Mode, HeaderPartId = normalized.Header.PartId, FooterMode = normalized.Footer.Mode, FooterPartId = normalized.Footer.PartId };
            publication.ApplyStatus(post, statusResult.Value, scheduleResult.Value);
            // Runs after Visibility is set, because SetPassword clears the hash for anything other
            // than password-protected visibility.
            SetPassword(post, normalized.Password);
            // Passing null as the excluded post id means no existing post's slug is treated as
            // this post's own.
            var slug = await slugs.CreateUniqueAsync(descriptor.SystemName, descriptor.RoutePrefix, editCulture, normalized.SlugBase, null, cancellationToken).ConfigureAwait(false);
            var translation = new PostTranslation
            {
                PostId = post.Id,
                LanguageId = LanguageIdFor(editCulture),
                Culture = editCulture,
                Title = normalized.Title,
                Slug = slug,
                Body = normalized.Body,
                Excerpt = normalized.Excerpt,
                Seo = normalized.Seo
            };
            post.Translations.Add(translation);
            AddCustomFields(post, normalized.CustomFields);
            dbContext.Add(post);
            // The parent row must exist before taxonomy links reference it. The
            // revision still commits or rolls back with the same transaction.
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // A taxonomy failure returns here with the post row already written but not committed,
            // and the finally block rolls it back.
            var taxonomyResult = await ReplaceTaxonomiesAsync(descriptor, post.Id, normalized.TermIds, cancellationToken).ConfigureAwait(false);
            if (taxonomyResult.IsFailure) return Result.Failure<Guid>(taxonomyResult.Error);
            await publication.SynchronizePublicStateAsync(post, descriptor, cancellationToken).ConfigureAwait(false);
            // Created is used whatever the intent, because RevisionReason ignores the intent when
            // created is true.
            await revisions.CaptureAsync(post, translation, RevisionReason(intent, statusResult.Value, true), cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Events are published only after commit, so subscribers never see a post that was
            // rolled back. A null previous status marks the event as new.
            await PublishLifecycleAsync(post, editCulture, null, cancellationToken).ConfigureAwait(false);
            return Result.Success(post.Id);
        }
        finally
        {
            // Disposing a transaction that was not committed rolls it back. This is how every
            // early return above undoes its writes.
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Applies an edit to an existing post in one culture. It creates that culture's translation
    /// when TranslationId is empty, and refuses stale row versions both before and during
    /// SaveChanges.
    /// </summary>
    public async Task<Result> UpdateAsync(PostEditorModel input, string? intent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Tracked load, because the post, its translations and its metadata are changed in place
        // and saved together.
        var post = await dbContext.Set<Post>().Include(item => item.Translations).Include(item => item.Metadata).FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken).ConfigureAwait(false);
        if (post is null) return Result.Failure(new Error("post.not_found", "مطلب یافت نشد."));
        // The stored post type is authoritative. The descriptor below comes from it, not from the
        // submitted value.
        if (!string.Equals(post.PostType, input.PostType, StringComparison.OrdinalIgnoreCase)) return Result.Failure(new Error("post.type_immutable", "نوع مطلب پس از ایجاد قابل تغییر نیست."));
        var descriptor = postTypes.Find(post.PostType);
        var editCulture = ResolveEditCulture(input.EditCulture);
        var translation = post.Translations.FirstOrDefault(item => string.Equals(item.Culture, editCulture, StringComparison.OrdinalIgnoreCase));
        // A non-empty TranslationId must equal the translation found for the edit culture. This
        // stops a form opened for one language from overwriting another. A missing descriptor
        // returns the same error.
        if (descriptor is null || (input.TranslationId != Guid.Empty && translation?.Id != input.TranslationId))
        {
            return Result.Failure(new Error("post.translation_missing", "ترجمهٔ این مطلب یافت نشد."));
        }

        var rowVersion = PostInputRules.ParseRowVersion(input.RowVersion);
        // Cheap early conflict check against the loaded row. An unparseable token counts as a
        // conflict, and nothing is written or validated further.
        if (rowVersion is null || !post.RowVersion.AsSpan().SequenceEqual(rowVersion)) return Result.Failure(new Error("post.concurrency_conflict", "این مطلب در پنجره یا نشست دیگری تغییر کرده است. تغییرات را بررسی و دوباره ذخیره کنید."));

        // Declared with await using, so every early return below disposes the transaction without
        // committing and rolls back any work.
        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var normalizedResult = await NormalizeAsync(input, descriptor, post, editCulture, cancellationToken).ConfigureAwait(false);
        if (normalizedResult.IsFailure) return Result.Failure(normalizedResult.Error);
        var normalized = normalizedResult.Value;
        var statusResult = await publication.ResolveTargetStatusAsync(intent, post.Status, input.RequestedStatus, cancellationToken).ConfigureAwait(false);
        if (statusResult.IsFailure) return Result.Failure(statusResult.Error);
        var scheduleResult = publication.ResolveSchedule(statusResult.Value, input.ScheduledAtLocal, post.ScheduledForUtc);
        if (scheduleResult.IsFailure) return Result.Failure(scheduleResult.Error);
        if (translation is not null)
        {
            // The revision gets the translation before any field below is changed, so it records
            // the content as it was before this save.
            await revisions.CaptureAsync(post, translation, PostRevisionReason.Updated, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // No translation exists for this culture yet. A new one is created with a unique slug
            // and attached both to the context and to the post's collection.
            translation = new PostTranslation
            {
                PostId = post.Id, LanguageId = LanguageIdFor(editCulture), Culture = editCulture, Title = normalized.Title,
                Slug = await slugs.CreateUniqueAsync(descriptor.SystemName, descriptor.RoutePrefix, editCulture, normalized.SlugBase, post.Id, cancellationToken).ConfigureAwait(false)
            };
            dbContext.Add(translation);
            post.Translations.Add(translation);
        }

        // For types with titles, the slug is recalculated on every save from the submitted slug or
        // title, excluding this post's own slug from the uniqueness check.
        if (descriptor.Supports(PostTypeFeatures.Title))
        {
            translation.Title = normalized.Title;
            translation.Slug = await slugs.CreateUniqueAsync(descriptor.SystemName, descriptor.RoutePrefix, editCulture, normalized.SlugBase, post.Id, cancellationToken).ConfigureAwait(false);
        }

        // Fields of unsupported features keep their stored values instead of taking the normalized
        // defaults.
        if (descriptor.Supports(PostTypeFeatures.Content)) translation.Body = normalized.Body;
        if (descriptor.Supports(PostTypeFeatures.Excerpt)) translation.Excerpt = normalized.Excerpt;
        if (descriptor.Supports(PostTypeFeatures.Seo)) translation.Seo = normalized.Seo;
        // Visibility, layout choices and featured media are written whatever the features.
        // NormalizeAsync already keeps the stored media id for types without featured media.
        post.Visibility = normalized.Visibility;
        if (descriptor.Supports(PostTypeFeatures.Sticky)) post.IsSticky = normalized.IsSticky;
        if (descriptor.Supports(PostTypeFeatures.Authorship)) post.AuthorId = normalized.AuthorId;
        post.HeaderMode = normalized.Header.Mode;
        post.HeaderPartId = normalized.Header.PartId;
        post.FooterMode = normalized.Footer.Mode;
        post.FooterPartId = normalized.Footer.PartId;
        post.FeaturedMediaId = normalized.FeaturedMediaId;
        if (descriptor.Supports(PostTypeFeatures.Comments)) post.AllowComments = normalized.AllowComments;
        if (descriptor.Supports(PostTypeFeatures.Format)) post.Format = normalized.Format;
        // An empty password on a protected post keeps the existing hash. Any other visibility
        // clears it.
        SetPassword(post, normalized.Password);
        // Captured before ApplyStatus changes it, so the lifecycle events can tell publish and
        // unpublish transitions apart.
        var previousStatus = post.Status;
        publication.ApplyStatus(post, statusResult.Value, scheduleResult.Value);
        // For types without custom fields, the normalized list is always empty, and replacing with
        // it would delete the stored rows, so they are left untouched.
        if (descriptor.Supports(PostTypeFeatures.CustomFields))
        {
            ReplaceCustomFields(post, normalized.CustomFields);
        }

        // Pins the original RowVersion to the token the client submitted. Any concurrency check EF
        // Core makes on this property during SaveChanges then compares against that token.
        dbContext.Entry(post).Property("RowVersion").OriginalValue = rowVersion!;
        try
        {
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Another writer changed the row between the load above and this save. Returning here
            // leaves the transaction uncommitted.
            return Result.Failure(new Error("post.concurrency_conflict", "این مطلب هم‌زمان توسط کاربر دیگری تغییر کرد. تغییرات را بررسی و دوباره ذخیره کنید."));
        }

        // Runs after SaveChanges, so a newly added translation and post changes are already
        // written within this transaction.
        var taxonomyResult = await ReplaceTaxonomiesAsync(descriptor, post.Id, normalized.TermIds, cancellationToken).ConfigureAwait(false);
        if (taxonomyResult.IsFailure) return taxonomyResult;
        await publication.SynchronizePublicStateAsync(post, descriptor, cancellationToken).ConfigureAwait(false);
        // The second revision of this call records the saved state, with a reason taken from the
        // intent.
        await revisions.CaptureAsync(post, translation, RevisionReason(intent, statusResult.Value, false), cancellationToken).ConfigureAwait(false);
        // The saved content replaces any pending autosave for this translation. The discard
        // commits or rolls back together with the save.
        await autosaves.DiscardAsync(translation.Id, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Runs after commit with the status from before ApplyStatus, so the published and
        // unpublished events reflect the real transition.
        await PublishLifecycleAsync(post, editCulture, previousStatus, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Raises a saved event on every call, then at most one transition event. For example, Draft to
    /// Published adds a published event, Published to Draft adds an unpublished event, and
    /// Published to Published adds nothing more. A new post created as Published also adds a
    /// published event, because its null previous status differs from Published.
    /// </summary>
    private async Task PublishLifecycleAsync(Post post, string culture, PostStatus? previousStatus, CancellationToken cancellationToken)
    {
        await events.PublishAsync(new ContentSavedEvent("post", post.Id)
        {
            Culture = culture,
            IsNew = previousStatus is null,
            Status = post.Status.ToString(),
            PreviousStatus = previousStatus?.ToString()
        }, cancellationToken).ConfigureAwait(false);

        if (post.Status == PostStatus.Published && previousStatus != PostStatus.Published)
        {
            await events.PublishAsync(new ContentPublishedEvent("post", post.Id)
            {
                Culture = culture
            }, cancellationToken).ConfigureAwait(false);
        }
        else if (previousStatus == PostStatus.Published && post.Status != PostStatus.Published)
        {
            await events.PublishAsync(new ContentUnpublishedEvent("post", post.Id)
            {
                Culture = culture
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Maps a save to its revision reason. Creation always wins. Otherwise, for example, intent
    /// "change-status" with a Scheduled target gives Scheduled, any other status change gives
    /// StatusChanged, and unknown or null intents give Updated.
    /// </summary>
    private static PostRevisionReason RevisionReason(string? intent, PostStatus status, bool created)
        => created ? PostRevisionReason.Created : intent switch
        {
            "publish" => PostRevisionReason.Published,
            "schedule" => PostRevisionReason.Scheduled,
            "change-status" when status == PostStatus.Scheduled => PostRevisionReason.Scheduled,
            "change-status" => PostRevisionReason.StatusChanged,
            _ => PostRevisionReason.Updated
        };

    /// <summary>
    /// Validated form values after feature filtering. CreateAsync and UpdateAsync write from this
    /// record, not from the raw model.
    /// </summary>
    private sealed record NormalizedPostInput(
        string? Title,
        string SlugBase,
        string? Body,
        string? Excerpt,
        PostVisibility Visibility,
        string? Password,
        bool IsSticky,
        bool AllowComments,
        string? Format,
        Guid? FeaturedMediaId,
        Guid AuthorId,
        SiteLayoutPartChoice Header,
        SiteLayoutPartChoice Footer,
        IReadOnlyList<NormalizedCustomField> CustomFields,
        IReadOnlySet<Guid> TermIds,
        SeoMetadata Seo);

    /// <summary>
    /// Validates in a fixed order and returns the first failure. Values of unsupported features
    /// become defaults or inherited stored values; for example, a type without Format keeps the
    /// stored format, or "standard" for a new post.
    /// </summary>
    private async Task<Result<NormalizedPostInput>> NormalizeAsync(PostEditorModel input, PostTypeDescriptor descriptor, Post? existing, string editCulture, CancellationToken cancellationToken)
    {
        if (!Enum.IsDefined(input.Visibility))
        {
            return Result.Failure<NormalizedPostInput>(new Error("post.visibility_invalid", "نوع دسترسی مطلب معتبر نیست."));
        }

        // The title is trimmed before the 400-character limit is checked, so surrounding spaces do
        // not count.
        var title = descriptor.Supports(PostTypeFeatures.Title) ? input.Title?.Trim() ?? string.Empty : string.Empty;
        if (title.Length > 400) return Result.Failure<NormalizedPostInput>(new Error("post.title_too_long", "عنوان مطلب بیش از حد طولانی است."));
        // The body is sanitized first, and the length limit applies to the sanitized markup, not
        // to the raw input.
        var body = descriptor.Supports(PostTypeFeatures.Content) ? sanitizer.Sanitize(input.Body) : null;
        if (body?.Length > PostEditorModel.MaxBodyChars) return Result.Failure<NormalizedPostInput>(new Error("post.body_too_long", "حجم محتوای مطلب بیش از حد مجاز است."));
        var excerpt = descriptor.Supports(PostTypeFeatures.Excerpt) ? sanitizer.Sanitize(input.Excerpt) : null;
        if (excerpt?.Length > 4000) return Result.Failure<NormalizedPostInput>(new Error("post.excerpt_too_long", "چکیده نباید بیشتر از ۴۰۰۰ نویسه باشد."));
        var format = descriptor.Supports(PostTypeFeatures.Format)
            ? PostInputRules.NormalizeFormat(input.Format)
            : existing?.Format ?? "standard";
        // NormalizeFormat returns null for formats it does not accept, which is reported as
        // invalid here.
        if (format is null) return Result.Failure<NormalizedPostInput>(new Error("post.format_invalid", "ساختار نوشته معتبر نیست."));
        // A password is considered only for password-protected visibility and is trimmed first. A
        // value posted with any other visibility is dropped.
        var password = input.Visibility == PostVisibility.PasswordProtected ? input.Password?.Trim() : null;
        // Checks length only when a password is given. For example, "  abc  " trims to 3
        // characters and fails, while an empty value falls through to the next check.
        if (!string.IsNullOrEmpty(password) && password.Length is < 8 or > 128)
        {
            return Result.Failure<NormalizedPostInput>(new Error("post.password_invalid", "رمز مطلب باید بین ۸ تا ۱۲۸ نویسه باشد."));
        }

        // An empty password is allowed only when the existing post already has a hash to keep. New
        // protected posts must supply one.
        if (input.Visibility == PostVisibility.PasswordProtected && string.IsNullOrEmpty(password) && existing?.PasswordHash is null)
        {
            return Result.Failure<NormalizedPostInput>(new Error("post.password_required", "برای مطلب رمزدار یک رمز عبور تعیین کنید."));
        }

        // Defaults to the stored id, so types without featured media, or an edit that leaves the
        // field empty, keep the current image.
        var featuredMediaId = existing?.FeaturedMediaId;
        if (descriptor.Supports(PostTypeFeatures.FeaturedMedia))
        {
            if (input.RemoveFeaturedMedia)
            {
                featuredMediaId = null;
            }
            else if (input.FeaturedMediaId is { } candidateId)
            {
                // Only a changed id is looked up. Keeping the stored id needs no provider, while
                // any new id fails when no provider exists or the provider cannot find the asset.
                if (candidateId != existing?.FeaturedMediaId && (_mediaProvider is null || await _mediaProvider.FindAsync(candidateId, cancellationToken).ConfigureAwait(false) is null))
                {
                    return Result.Failure<NormalizedPostInput>(new Error("post.featured_media_invalid", "تصویر شاخص انتخاب‌شده معتبر نیست."));
                }

                featuredMediaId = candidateId;
            }
        }

        // Types without custom fields validate an empty list, so posted fields for them are
        // ignored and not rejected.
        var customFieldsResult = NormalizeCustomFields(descriptor.Supports(PostTypeFeatures.CustomFields)
            ? input.CustomFields
            : []);
        if (customFieldsResult.IsFailure)
        {
            return Result.Failure<NormalizedPostInput>(customFieldsResult.Error);
        }

        // The author service decides between the submitted and the stored author, given whether
        // the type supports authorship.
        var authorResult = await authors.ResolveAsync(
            input.AuthorId,
            existing?.AuthorId,
            descriptor.Supports(PostTypeFeatures.Authorship),
            cancellationToken).ConfigureAwait(false);
        if (authorResult.IsFailure) return Result.Failure<NormalizedPostInput>(authorResult.Error);

        // Resolves submitted selections and new term names into term ids. ReplaceTaxonomiesAsync
        // writes them after the post row exists.
        var taxonomyResult = await ResolveTaxonomyAssignmentAsync(input, descriptor, editCulture, cancellationToken).ConfigureAwait(false);
        if (taxonomyResult.IsFailure) return Result.Failure<NormalizedPostInput>(taxonomyResult.Error);

        // SEO input is normalized only for types that support it. Other types get empty SEO
        // metadata, which UpdateAsync does not write.
        var seoResult = descriptor.Supports(PostTypeFeatures.Seo) ? input.Seo.Normalize() : Result.Success(new SeoMetadata());
        if (seoResult.IsFailure) return Result.Failure<NormalizedPostInput>(seoResult.Error);

        // The slug base comes from the submitted slug and the trimmed title. Uniqueness is applied
        // later by CreateUniqueAsync.
        var slugBase = slugs.NormalizeBase(input.Slug, title);
        var headerChoice = await layout.NormalizeAsync(
            input.HeaderMode,
            input.HeaderPartId,
            SiteLayoutPartKind.Header,
            cancellationToken).ConfigureAwait(false);
        var footerChoice = await layout.NormalizeAsync(
            input.FooterMode,
            input.FooterPartId,
            SiteLayoutPartKind.Footer,
            cancellationToken).ConfigureAwait(false);
        // Both choices are resolved before checking, and a header error is reported in preference
        // to a footer error.
        if (headerChoice.IsFailure || footerChoice.IsFailure)
        {
            return Result.Failure<NormalizedPostInput>(headerChoice.IsFailure ? headerChoice.Error : footerChoice.Error);
        }

        return Result.Success(new NormalizedPostInput(
            title,
            slugBase,
            body,
            excerpt,
            input.Visibility,
            password,
            descriptor.Supports(PostTypeFeatures.Sticky) && input.Visibility == PostVisibility.Public && input.IsSticky,
            descriptor.Supports(PostTypeFeatures.Comments) && input.AllowComments,
            format,
            featuredMediaId,
            authorResult.Value,
            headerChoice.Value,
            footerChoice.Value,
            customFieldsResult.Value,
            taxonomyResult.Value.TermIds,
            seoResult.Value));
    }

    /// <summary>
    /// Turns the editor's taxonomy groups into one assignment. Types without taxonomies get an
    /// empty term set without needing the service.
    /// </summary>
    private async Task<Result<ContentTaxonomyAssignment>> ResolveTaxonomyAssignmentAsync(
        PostEditorModel input,
        PostTypeDescriptor descriptor,
        string editCulture,
        CancellationToken cancellationToken)
    {
        if (descriptor.Taxonomies.Count == 0)
        {
            return Result.Success(new ContentTaxonomyAssignment(new HashSet<Guid>()));
        }

        if (_taxonomy is null)
        {
            return Result.Failure<ContentTaxonomyAssignment>(new Error(
                "post.taxonomy_unavailable",
                "سرویس دسته‌بندی مطالب در دسترس نیست."));
        }

        // Groups for taxonomies the type does not declare are silently dropped, not reported.
        var allowed = descriptor.Taxonomies.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var groups = input.Taxonomies
            .Where(group => allowed.Contains(group.SystemName))
            .ToList();
        // Two posted groups with the same system name, compared case-insensitively, make the
        // submission ambiguous and are rejected.
        if (groups.Select(group => group.SystemName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != groups.Count)
        {
            return Result.Failure<ContentTaxonomyAssignment>(new Error(
                "post.taxonomy_duplicate",
                "اطلاعات دسته‌بندی مطلب تکراری است."));
        }

        // Selections from all groups are merged into one list, with empty GUIDs removed and
        // duplicates collapsed.
        var selectedTermIds = groups
            .SelectMany(group => group.SelectedTermIds)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        // Each group's typed names become new-term requests tied to that group's system name and
        // chosen parent.
        var newTerms = groups
            .Where(group => !string.IsNullOrWhiteSpace(group.NewTerms))
            .SelectMany(group => SplitTermNames(group.NewTerms!).Select(name => new ContentNewTerm(
                group.SystemName,
                name,
                group.NewTermParentId)))
            .ToList();

        return await _taxonomy.ResolveAssignmentAsync(
            descriptor.Taxonomies,
            selectedTermIds,
            newTerms,
            editCulture,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<Result> ReplaceTaxonomiesAsync(
        PostTypeDescriptor descriptor,
        Guid postId,
        IReadOnlyCollection<Guid> termIds,
        CancellationToken cancellationToken)
    {
        // Types without taxonomies never touch taxonomy relations, even when the service is
        // missing.
        if (descriptor.Taxonomies.Count == 0)
        {
            return Result.Success();
        }

        return _taxonomy is null
            ? Result.Failure(new Error("post.taxonomy_unavailable", "سرویس دسته‌بندی مطالب در دسترس نیست."))
            : await _taxonomy.ReplaceRelationsAsync(descriptor.Taxonomies, "post", postId, termIds, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Splits on commas (Latin and Arabic), semicolons and line breaks, trims each name, drops
    /// empties and removes duplicates case-insensitively under the current culture. For example,
    /// "News، Tech; news" gives "News" and "Tech".
    /// </summary>
    private static IEnumerable<string> SplitTermNames(string value) => value
        .Split([',', '،', ';', '\n', '\r'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Where(name => name.Length > 0)
        .Distinct(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Keeps the registry's panel order. Panels without a required permission are always included,
    /// and the others are checked one at a time against the current user.
    /// </summary>
    private async Task<IReadOnlyList<PostEditorPanelDescriptor>> GetAllowedPanelsAsync(string postType, PostEditorPanelPlacement placement, CancellationToken cancellationToken)
    {
        var allowed = new List<PostEditorPanelDescriptor>();
        foreach (var panel in panels.GetPanels(postType, placement))
        {
            if (panel.RequiredPermission is null || await permissionChecker.IsGrantedAsync(panel.RequiredPermission, cancellationToken).ConfigureAwait(false))
            {
                allowed.Add(panel);
            }
        }

        return allowed;
    }

    /// <summary>
    /// One custom field after trimming and validation.
    /// </summary>
    private sealed record NormalizedCustomField(string Key, string Value);

    /// <summary>
    /// Validates submitted custom fields and stops at the first invalid one. Rows whose key and
    /// value are both blank are treated as empty editor rows and ignored.
    /// </summary>
    private static Result<IReadOnlyList<NormalizedCustomField>> NormalizeCustomFields(IReadOnlyCollection<PostCustomFieldModel> fields)
    {
        var submitted = fields.Where(field => field is not null && (!string.IsNullOrWhiteSpace(field.Key) || !string.IsNullOrWhiteSpace(field.Value))).ToList();
        // The limit counts only non-empty rows and applies before any per-field validation.
        if (submitted.Count > PostEditorModel.MaxCustomFields)
        {
            return Result.Failure<IReadOnlyList<NormalizedCustomField>>(new Error("post.custom_fields_limit", "حداکثر ۵۰ فیلد سفارشی مجاز است."));
        }

        var normalized = new List<NormalizedCustomField>(submitted.Count);
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in submitted)
        {
            var key = field.Key?.Trim();
            // A key is trimmed and must be 1 to 128 characters, start with an ASCII letter, and
            // continue with ASCII letters, digits, '-', '_' or '.'. For example, "seo.title"
            // passes, while "1st" or "my key" fail. A row with a value but a blank key also fails
            // here.
            if (string.IsNullOrEmpty(key) || key.Length > 128 || !char.IsAsciiLetter(key[0]) || key.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_' or '.')))
            {
                return Result.Failure<IReadOnlyList<NormalizedCustomField>>(new Error("post.custom_field_key_invalid", "نام فیلد سفارشی باید با حرف انگلیسی شروع شود و فقط شامل حروف، عدد، خط تیره، زیرخط یا نقطه باشد."));
            }

            // Keys are unique case-insensitively, so "Color" and "color" together fail as
            // duplicates.
            if (!keys.Add(key))
            {
                return Result.Failure<IReadOnlyList<NormalizedCustomField>>(new Error("post.custom_field_duplicate", "فیلد سفارشی «" + key + "» تکراری است."));
            }

            // A null value is stored as an empty string. The length limit applies after trimming.
            var value = field.Value?.Trim() ?? string.Empty;
            if (value.Length > PostEditorModel.MaxCustomFieldValueChars)
            {
                return Result.Failure<IReadOnlyList<NormalizedCustomField>>(new Error("post.custom_field_value_too_long", "مقدار فیلد «" + key + "» بیش از حد طولانی است."));
            }

            normalized.Add(new NormalizedCustomField(key, value));
        }

        return Result.Success<IReadOnlyList<NormalizedCustomField>>(normalized);
    }

    /// <summary>
    /// Syncs the editable custom fields with the submitted list: matching keys are updated, new
    /// keys added and unmatched editable rows deleted. Protected rows, rows of other owners and
    /// translation-level rows are never touched.
    /// </summary>
    private void ReplaceCustomFields(Post post, IReadOnlyList<NormalizedCustomField> fields)
    {
        var existing = post.Metadata.Where(metadata => metadata.Owner == CustomFieldOwner && metadata.PostTranslationId is null && !metadata.IsProtected).ToList();
        foreach (var field in fields)
        {
            var key = field.Key;
            // Keys match case-insensitively, and the stored key is not rewritten. Submitting
            // "color" for a stored "Color" updates the value but keeps the key "Color".
            var metadata = existing.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (metadata is not null)
            {
                // Values are stored as JSON strings. For example, the text a"b becomes "a\"b",
                // which ReadCustomFieldValue unwraps again.
                metadata.ValueJson = JsonSerializer.Serialize(field.Value);
                // Each matched row is removed from the working list, so what remains at the end
                // are the rows that no longer exist in the submission.
                existing.Remove(metadata);
            }
            else
            {
                metadata = new PostMetadata { PostId = post.Id, Owner = CustomFieldOwner, Key = key, ValueJson = JsonSerializer.Serialize(field.Value), IsProtected = false };
                post.Metadata.Add(metadata);
                dbContext.Add(metadata);
            }
        }

        // Rows still in the list had no submitted key. They are deleted through the context and
        // detached from the post's collection.
        dbContext.RemoveRange(existing);
        foreach (var metadata in existing)
        {
            post.Metadata.Remove(metadata);
        }
    }

    /// <summary>
    /// Used only for a new post, where there are no stored rows to match. Each field becomes one
    /// editable, post-level metadata row.
    /// </summary>
    private void AddCustomFields(Post post, IReadOnlyList<NormalizedCustomField> fields)
    {
        foreach (var field in fields)
        {
            var metadata = new PostMetadata
            {
                PostId = post.Id,
                Owner = CustomFieldOwner,
                Key = field.Key,
                ValueJson = JsonSerializer.Serialize(field.Value),
                IsProtected = false
            };
            post.Metadata.Add(metadata);
            dbContext.Add(metadata);
        }
    }

    /// <summary>
    /// Expects Visibility to be set already. Any other visibility clears the hash, and an empty
    /// plaintext on a protected post keeps the current hash.
    /// </summary>
    private void SetPassword(Post post, string? plaintext)
    {
        if (post.Visibility != PostVisibility.PasswordProtected)
        {
            post.PasswordHash = null;
            return;
        }

        if (!string.IsNullOrEmpty(plaintext)) post.PasswordHash = passwordHasher.HashPassword(post, plaintext);
    }

    /// <summary>
    /// The requested type is used only when it exists and is shown in admin. Otherwise the first
    /// admin-visible type is returned, or null when there is none.
    /// </summary>
    private PostTypeDescriptor? ResolveAdminPostType(string? requestedPostType)
    {
        if (!string.IsNullOrWhiteSpace(requestedPostType))
        {
            var descriptor = postTypes.Find(requestedPostType);
            if (descriptor?.ShowInAdmin == true) return descriptor;
        }

        return postTypes.All.FirstOrDefault(descriptor => descriptor.ShowInAdmin);
    }

    /// <summary>
    /// Returns the configured language's own code, so input casing is normalized. For example, "FA"
    /// becomes "fa" when "fa" is configured. Blank or unknown input gives the default language.
    /// </summary>
    private string ResolveEditCulture(string? culture)
        => !string.IsNullOrWhiteSpace(culture)
            ? cultureContext.Languages.FirstOrDefault(item => string.Equals(item.Code, culture, StringComparison.OrdinalIgnoreCase))?.Code ?? cultureContext.DefaultLanguage.Code
            : cultureContext.DefaultLanguage.Code;

    /// <summary>
    /// Falls back to the default language's id for cultures that are not configured.
    /// </summary>
    private Guid LanguageIdFor(string culture) => cultureContext.Languages.FirstOrDefault(item => string.Equals(item.Code, culture, StringComparison.OrdinalIgnoreCase))?.Id ?? cultureContext.DefaultLanguage.Id;
    /// <summary>
    /// One tab per configured language, in configuration order, marking which have a translation
    /// and which is being edited. Translations in unconfigured cultures get no tab.
    /// </summary>
    private IReadOnlyList<PostTranslationTab> BuildTabs(IEnumerable<string> existingCultures, string currentCulture)
    {
        var existing = existingCultures.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tabs = new List<PostTranslationTab>();
        tabs.AddRange(cultureContext.Languages.Select(language => new PostTranslationTab(language.Code, language.NativeName, existing.Contains(language.Code), string.Equals(language.Code, currentCulture, StringComparison.OrdinalIgnoreCase))));
        return tabs;
    }

    /// <summary>
    /// Turns stored JSON back into editor text. A JSON string is unwrapped, other JSON values are
    /// shown as raw JSON (42 stays "42"), and text that is not valid JSON is returned unchanged.
    /// </summary>
    private static string ReadCustomFieldValue(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.String ? document.RootElement.GetString() ?? string.Empty : document.RootElement.GetRawText();
        }
        catch (JsonException)
        {
            return json;
        }
    }
}
