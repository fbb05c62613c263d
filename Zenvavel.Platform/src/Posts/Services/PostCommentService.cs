/*
 * Stores reader comments against content items that registered target providers describe, and
 * reads them back as paged, threaded public views. Providers are indexed by content type and
 * decide whether an item exists in a culture, is publicly visible and accepts comments. Both
 * submit entry points run through SubmitCoreAsync, which checks the target, the author, the body
 * and the reply parent in turn, picks a status, saves the row and evicts cache tags only when the
 * comment is approved. The read side counts approved comments, loads one page of root comments,
 * then loads replies one level at a time until a depth or row cap stops it.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Settings;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>
/// Coordinates discussion capabilities contributed by content modules. Concrete content types
/// provide only their target identity and visibility semantics.
/// </summary>
public sealed partial class PostCommentService(
    PlatformDbContext dbContext,
    ICurrentUser currentUser,
    ICultureContext cultureContext,
    IEnumerable<IContentCommentTargetProvider> targetProviders,
    IEnumerable<IUserDirectory> userDirectories,
    IPermissionChecker permissionChecker,
    ISettingsService settingsService,
    ICacheTagInvalidator cacheInvalidator,
    IClock clock) : IContentCommentService, IContentCommentAuthoring
{
    /// <summary>
    /// Caps all rows held for one public page, roots included, so a page of 20 roots leaves room
    /// for at most 980 replies.
    /// </summary>
    private const int MaxLoadedReplies = 1_000;
    /// <summary>
    /// Only the first registered directory is consulted; when none is registered, signed-in authors
    /// get no directory entry and their name falls back to the current user's name.
    /// </summary>
    private readonly IUserDirectory? _users = userDirectories.FirstOrDefault();
    /// <summary>
    /// Providers are keyed case-insensitively, and when two share a content type the one enumerated
    /// last replaces the earlier one.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IContentCommentTargetProvider> _targets = targetProviders
        .GroupBy(provider => provider.ContentType, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the registered key's own casing, so "Post" becomes "post" when "post" is registered;
    /// blank or unregistered types fall back to "post", which still finds no target if no provider
    /// claims that key.
    /// </summary>
    public string NormalizeContentType(string? contentType) =>
        string.IsNullOrWhiteSpace(contentType) || !_targets.ContainsKey(contentType)
            ? "post"
            : _targets.Keys.First(key =>
                string.Equals(key, contentType, StringComparison.OrdinalIgnoreCase));

    public async Task<PostCommentsViewModel?> BuildPublicAsync(
        string contentType,
        Guid contentId,
        int requestedPage,
        string? notice,
        bool noticeIsError,
        CancellationToken cancellationToken = default)
    {
        // Every query below filters on the normalized type, so it must match the stored
        // ContentType exactly.
        var type = NormalizeContentType(contentType);
        var culture = cultureContext.CurrentCulture;
        var settings = await settingsService
            .GetAsync<PostDiscussionSettings>(cancellationToken)
            .ConfigureAwait(false);
        var target = await FindTargetAsync(type, contentId, culture, cancellationToken)
            .ConfigureAwait(false);
        // A missing, untranslated or hidden target yields null rather than an empty view.
        if (target is null || !target.HasTranslation || !target.IsPubliclyVisible)
        {
            return null;
        }

        // A configured PageSize of 0 becomes 5 and 500 becomes 100; a requested page of 0 or below
        // becomes page 1.
        var pageSize = Math.Clamp(settings.PageSize, 5, 100);
        var page = Math.Clamp(requestedPage, 1, 100_000);
        var baseQuery = dbContext.Set<PostComment>()
            .AsNoTracking()
            .Where(comment => comment.ContentType == type
                           && comment.ContentId == contentId
                           && comment.Culture == culture
                           && comment.ParentId == null
                           && comment.Status == PostCommentStatus.Approved);
        // totalRoots drives paging, while totalApproved also counts replies, including replies
        // deeper than this view loads.
        var totalRoots = await baseQuery.CountAsync(cancellationToken).ConfigureAwait(false);
        var totalApproved = await dbContext.Set<PostComment>()
            .AsNoTracking()
            .CountAsync(comment => comment.ContentType == type
                                && comment.ContentId == contentId
                                && comment.Culture == culture
                                && comment.Status == PostCommentStatus.Approved, cancellationToken)
            .ConfigureAwait(false);

        // Ordering by creation time with Id as tie-breaker keeps paging stable when two roots
        // share a timestamp; page 3 at size 20 skips 40 roots.
        var roots = await baseQuery
            .OrderBy(comment => comment.CreatedOnUtc)
            .ThenBy(comment => comment.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(comment => new PublicProjection(
                comment.Id,
                comment.ParentId,
                comment.AuthorName,
                comment.AuthorWebsite,
                comment.Body,
                comment.CreatedOnUtc))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var all = new List<PublicProjection>(roots);
        var parents = roots.Select(item => item.Id).ToList();
        // Depth 1 is the roots, so a ThreadDepth of 3 runs this loop twice and loads two levels of
        // replies, and a ThreadDepth of 1 loads none; the loop also stops once a level returns no
        // children or the row cap is reached.
        for (var depth = 1; depth < Math.Clamp(settings.ThreadDepth, 1, 10)
                            && parents.Count > 0
                            && all.Count < MaxLoadedReplies; depth++)
        {
            // Each level may take only what the cap still allows, so replies beyond the cap are
            // dropped, the newest ones first.
            var remaining = MaxLoadedReplies - all.Count;
            var children = await dbContext.Set<PostComment>()
                .AsNoTracking()
                .Where(comment => comment.ContentType == type
                               && comment.ContentId == contentId
                               && comment.Culture == culture
                               && comment.ParentId != null
                               && parents.Contains(comment.ParentId!.Value)
                               && comment.Status == PostCommentStatus.Approved)
                .OrderBy(comment => comment.CreatedOnUtc)
                .ThenBy(comment => comment.Id)
                .Take(remaining)
                .Select(comment => new PublicProjection(
                    comment.Id,
                    comment.ParentId,
                    comment.AuthorName,
                    comment.AuthorWebsite,
                    comment.Body,
                    comment.CreatedOnUtc))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            all.AddRange(children);
            // The next level searches only under the replies just loaded, which keeps every loaded
            // reply attached to a loaded parent.
            parents = children.Select(item => item.Id).ToList();
        }

        // The lookup keeps load order inside each group, so BuildTree lists siblings oldest first.
        var childrenByParent = all.Where(item => item.ParentId.HasValue)
            .ToLookup(item => item.ParentId!.Value);
        // A CloseCommentsAfterDays of 0 or less never closes a thread; with 30, an item published
        // 31 days ago is closed, and an item with no publish date is closed too.
        var open = settings.CommentsEnabled
            && target.AllowComments
            && (settings.CloseCommentsAfterDays <= 0
                || (target.PublishedOnUtc is DateTimeOffset published
                    && published >= clock.UtcNow.AddDays(-settings.CloseCommentsAfterDays)));
        return new PostCommentsViewModel
        {
            PostId = contentId,
            ContentType = type,
            PostUrl = target.PublicUrl,
            SubmitUrl = BuildSubmitUrl(type, contentId),
            CommentsOpen = open && (settings.AllowGuestComments || currentUser.IsAuthenticated),
            RequireIdentityFields = settings.RequireGuestIdentity,
            IsAuthenticated = currentUser.IsAuthenticated,
            ThreadDepth = Math.Clamp(settings.ThreadDepth, 1, 10),
            Culture = culture,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalApproved,
            TotalRootCount = totalRoots,
            Notice = notice,
            NoticeIsError = noticeIsError,
            Items = roots.Select(row => BuildTree(row, childrenByParent)).ToList()
        };
    }

    /// <summary>
    /// The content type is escaped so that a type containing a slash or other reserved character
    /// stays a single path segment.
    /// </summary>
    public static string BuildSubmitUrl(string contentType, Guid contentId) =>
        $"/comments/{Uri.EscapeDataString(contentType)}/{contentId}";

    public async Task<Result<PostCommentSubmitResult>> SubmitAsync(
        string contentType,
        Guid contentId,
        PostCommentInput input,
        string? requestedCulture,
        string ipAddress,
        string userAgent,
        CancellationToken cancellationToken = default)
    {
        // Wraps the shared outcome and keeps only status, message and the silent-spam flag for the
        // form-post caller.
        var outcome = await SubmitCoreAsync(
            contentType, contentId, input, requestedCulture,
            ipAddress, userAgent, cancellationToken).ConfigureAwait(false);
        return outcome.IsFailure
            ? Result.Failure<PostCommentSubmitResult>(outcome.Error)
            : Result.Success(new PostCommentSubmitResult(
                outcome.Value.Status,
                outcome.Value.Message,
                outcome.Value.IsSilentSpam));
    }

    public async Task<Result<ContentCommentSubmission>> SubmitAsync(
        ContentCommentSubmitRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the parent and body are forwarded, so through this path the author name and email
        // come from the directory entry or the current user, and a guest falls back to the default
        // guest name or fails the identity check.
        var result = await SubmitCoreAsync(
            request.ContentType, request.ContentId,
            new PostCommentInput { ParentId = request.ParentId, Body = request.Body },
            request.Culture, request.IpAddress, request.UserAgent, cancellationToken)
            .ConfigureAwait(false);
        if (result.IsFailure)
        {
            return Result.Failure<ContentCommentSubmission>(result.Error);
        }

        var outcome = result.Value;
        // Spam, and any status other than Approved or Pending, is reported to module callers as
        // Rejected.
        var state = outcome.Status switch
        {
            PostCommentStatus.Approved => ContentCommentState.Approved,
            PostCommentStatus.Pending => ContentCommentState.Pending,
            _ => ContentCommentState.Rejected
        };
        return Result.Success(new ContentCommentSubmission(
            outcome.Id,
            state,
            outcome.Message,
            outcome.AuthorName,
            outcome.Body,
            outcome.CreatedOnUtc));
    }

    public async Task<IReadOnlyDictionary<Guid, int>> CountApprovedAsync(
        string contentType, IReadOnlyCollection<Guid> contentIds, string culture,
        CancellationToken cancellationToken = default)
    {
        // Empty GUIDs and duplicates are dropped before querying; an empty list returns an empty
        // dictionary without touching the database.
        var ids = (contentIds ?? throw new ArgumentNullException(nameof(contentIds)))
            .Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, int>();
        }

        var type = NormalizeContentType(contentType);
        // The culture is used exactly as passed, without the resolution applied on submit.
        var rows = await dbContext.Set<PostComment>()
            .AsNoTracking()
            .Where(comment => comment.ContentType == type
                           && ids.Contains(comment.ContentId)
                           && comment.Culture == culture
                           && comment.Status == PostCommentStatus.Approved)
            .GroupBy(comment => comment.ContentId)
            .Select(group => new { ContentId = group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Items that have no approved comments are absent from the result rather than present with
        // zero.
        return rows.ToDictionary(row => row.ContentId, row => row.Count);
    }

    public async Task<IReadOnlyList<ContentCommentDigest>> FindLatestAsync(
        string contentType, IReadOnlyCollection<Guid> contentIds, string culture,
        int take = 1, CancellationToken cancellationToken = default)
    {
        var ids = (contentIds ?? throw new ArgumentNullException(nameof(contentIds)))
            .Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return [];
        }

        // A take of 0 becomes 1 and 200 becomes 50.
        take = Math.Clamp(take, 1, 50);
        var type = NormalizeContentType(contentType);
        // The limit applies across all requested items together, so with take 1 and three items
        // only the single newest comment among them comes back, not one per item.
        return await dbContext.Set<PostComment>()
            .AsNoTracking()
            .Where(comment => comment.ContentType == type
                           && ids.Contains(comment.ContentId)
                           && comment.Culture == culture
                           && comment.Status == PostCommentStatus.Approved)
            .OrderByDescending(comment => comment.CreatedOnUtc)
            .Take(take)
            .Select(comment => new ContentCommentDigest(
                comment.Id, comment.ContentId, comment.ParentId,
                comment.AuthorUserId, comment.AuthorName, comment.Body,
                comment.CreatedOnUtc))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<Result<CommentWriteOutcome>> SubmitCoreAsync(
        string contentType,
        Guid contentId,
        PostCommentInput input,
        string? requestedCulture,
        string ipAddress,
        string userAgent,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The culture must resolve before the target lookup, because a target is checked for a
        // translation in exactly this culture.
        var culture = ResolveCulture(requestedCulture);
        var type = NormalizeContentType(contentType);
        // When the hidden ZenvavelCommentHp field carries any text, a success with Spam status and
        // the silent-spam flag is returned before settings load, and nothing is saved.
        if (!string.IsNullOrWhiteSpace(input.ZenvavelCommentHp))
        {
            return Result.Success(new CommentWriteOutcome(
                PostCommentStatus.Spam, "دیدگاه شما دریافت شد.", true,
                Guid.Empty, string.Empty, string.Empty, clock.UtcNow));
        }

        var settings = await settingsService
            .GetAsync<PostDiscussionSettings>(cancellationToken)
            .ConfigureAwait(false);
        var target = await FindTargetAsync(type, contentId, culture, cancellationToken)
            .ConfigureAwait(false);
        if (target is null || !target.HasTranslation || !target.IsPubliclyVisible)
        {
            return Failure("comment.content_not_found", "محتوای موردنظر پیدا نشد.");
        }

        // The closed rules mirror the ones BuildPublicAsync uses to show the form, so a post sent
        // from a stale page is still refused here.
        if (!settings.CommentsEnabled
            || !target.AllowComments
            || (settings.CloseCommentsAfterDays > 0
                && target.PublishedOnUtc < clock.UtcNow.AddDays(-settings.CloseCommentsAfterDays)))
        {
            return Failure("comment.closed", "ارسال دیدگاه برای این محتوا بسته است.");
        }

        UserDirectoryEntry? directoryEntry = null;
        // Signed-in users are allowed even when guest comments are off; only anonymous submissions
        // need AllowGuestComments.
        if (currentUser.UserId is { } id)
        {
            directoryEntry = _users is null
                ? null
                : await _users.FindAsync(id, cancellationToken).ConfigureAwait(false);
        }
        else if (!settings.AllowGuestComments)
        {
            return Failure("comment.login_required", "برای ارسال دیدگاه وارد حساب خود شوید.");
        }

        // Directory data wins over the current user's name, which wins over what the form sent, so
        // signed-in users cannot post under a typed name.
        var authorName = directoryEntry?.DisplayName
                            ?? currentUser.UserName
                            ?? input.AuthorName?.Trim();
        var authorEmail = directoryEntry?.Email
                            ?? input.AuthorEmail?.Trim().ToLowerInvariant();
        // Guests without a name get a default display name only when identity fields are optional;
        // when they are required, a blank name fails below.
        if (!currentUser.IsAuthenticated && !settings.RequireGuestIdentity
            && string.IsNullOrWhiteSpace(authorName))
        {
            authorName = "مهمان";
        }

        // Email rules bind only anonymous authors: a supplied email must be well formed, and with
        // RequireGuestIdentity it must also be present.
        var invalidIdentity = !currentUser.IsAuthenticated
            && ((!string.IsNullOrWhiteSpace(authorEmail)
                 && !new EmailAddressAttribute().IsValid(authorEmail))
                || (settings.RequireGuestIdentity
                    && string.IsNullOrWhiteSpace(authorEmail)));
        if (string.IsNullOrWhiteSpace(authorName) || authorName.Length > 160 || invalidIdentity)
        {
            return Failure("comment.identity_invalid", "نام و یک نشانی ایمیل معتبر را وارد کنید.");
        }

        // A null body means the text was blank or outside 2 to 5000 characters after trimming.
        var body = NormalizeBody(input.Body);
        if (body is null)
        {
            return Failure("comment.body_invalid", "متن دیدگاه باید بین ۲ تا ۵۰۰۰ نویسه باشد.");
        }

        // The parent check uses the same clamped ThreadDepth as the public view, so accepted
        // replies never sit deeper than the view loads.
        var parentGuard = await ValidateParentAsync(
            type, contentId, input.ParentId, culture,
            Math.Clamp(settings.ThreadDepth, 1, 10), cancellationToken).ConfigureAwait(false);
        if (parentGuard.IsFailure)
        {
            return Result.Failure<CommentWriteOutcome>(parentGuard.Error);
        }

        // The hash is stored for every author with an email, and it is also the key for the
        // known-author lookup just below.
        var authorEmailHash = HashNormalized(authorEmail);
        var moderator = currentUser.IsAuthenticated
                        && (await permissionChecker
                                .IsGrantedAsync("content.comments.moderate", cancellationToken)
                                .ConfigureAwait(false)
                            || await permissionChecker
                                .IsGrantedAsync("content.posts.manage", cancellationToken)
                                .ConfigureAwait(false));
        // One approved comment anywhere, on any content or culture, with the same email hash is
        // enough to mark the author as known.
        var knownAuthor = settings.AutoApproveKnownAuthors
                          && authorEmailHash is not null
                          && await dbContext.Set<PostComment>()
                              .AsNoTracking()
                              .AnyAsync(comment => comment.AuthorEmailHash == authorEmailHash
                                                && comment.Status == PostCommentStatus.Approved,
                                  cancellationToken)
                              .ConfigureAwait(false);
        var trusted = moderator || knownAuthor;
        // Spam detection overrides trust, so even a moderator's linky or blocked-term comment is
        // stored as Spam.
        var silentSpam = IsSpam(body, settings);
        // With moderation off every non-spam comment is approved at once; with it on, only
        // moderators and known authors skip the Pending queue.
        var status = silentSpam
            ? PostCommentStatus.Spam
            : settings.RequireModeration && !trusted
                ? PostCommentStatus.Pending
                : PostCommentStatus.Approved;
        var now = clock.UtcNow;
        // Unlike the hidden-field case, spam detected here is saved, and the row carries only a
        // hash of the IP address.
        var comment = new PostComment
        {
            ContentType = type,
            ContentId = contentId,
            Culture = culture,
            ParentId = input.ParentId,
            AuthorUserId = directoryEntry?.Id,
            AuthorName = authorName,
            AuthorEmail = string.IsNullOrWhiteSpace(authorEmail) ? null : authorEmail,
            AuthorEmailHash = authorEmailHash,
            AuthorWebsite = NormalizeWebsite(input.AuthorWebsite),
            Body = body,
            Status = status,
            IpHash = HashNormalized(ipAddress),
            UserAgent = Truncate(userAgent, 512),
            CreatedOnUtc = now,
            ModeratedOnUtc = status == PostCommentStatus.Approved ? now : null,
            ModeratedById = status == PostCommentStatus.Approved && moderator ? currentUser.UserId : null
        };
        dbContext.Add(comment);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Pending and spam rows are not visible publicly, so only approved comments need cached
        // pages evicted.
        if (status == PostCommentStatus.Approved)
        {
            await InvalidateAsync(type, contentId, cancellationToken).ConfigureAwait(false);
        }

        // Spam gets the same neutral reply as other received comments, so the sender is not told
        // it was flagged.
        var message = status switch
        {
            PostCommentStatus.Approved => "دیدگاه شما منتشر شد.",
            PostCommentStatus.Pending => "دیدگاه شما دریافت شد و پس از بررسی منتشر می\u200Cشود.",
            _ => "دیدگاه شما دریافت شد."
        };
        return Result.Success(new CommentWriteOutcome(
            status,
            message,
            silentSpam,
            comment.Id,
            comment.AuthorName,
            comment.Body,
            comment.CreatedOnUtc));
    }

    /// <summary>
    /// Evicts the item's own tag, its comment tag and the shared posts list tag, because approved
    /// counts can appear in all three.
    /// </summary>
    public ValueTask InvalidateAsync(
        string contentType,
        Guid contentId,
        CancellationToken cancellationToken = default)
    {
        var type = NormalizeContentType(contentType);
        return cacheInvalidator.EvictAsync(
            [$"{type}:{contentId}", $"comments:{type}:{contentId}", "posts:all"],
            cancellationToken);
    }

    private Task<ContentCommentTarget?> FindTargetAsync(
        string contentType,
        Guid contentId,
        string culture,
        CancellationToken cancellationToken)
    {
        // The type lookup is case-insensitive through the dictionary comparer; an unknown type
        // simply finds no target.
        return _targets.TryGetValue(contentType, out var provider)
            ? provider.FindAsync(contentId, culture, cancellationToken)
            : Task.FromResult<ContentCommentTarget?>(null);
    }

    internal Task<IReadOnlyDictionary<Guid, ContentCommentTarget>> FindTargetsAsync(
        string contentType,
        IReadOnlyCollection<Guid> contentIds,
        string culture,
        CancellationToken cancellationToken)
    {
        // An unknown type yields an empty dictionary instead of a failure.
        return _targets.TryGetValue(contentType, out var provider)
            ? provider.FindManyAsync(contentIds, culture, cancellationToken)
            : Task.FromResult<IReadOnlyDictionary<Guid, ContentCommentTarget>>(
                new Dictionary<Guid, ContentCommentTarget>());
    }

    internal IReadOnlyCollection<string> RegisteredContentTypes =>
        [.. _targets.Keys];

    /// <summary>
    /// Walks from the requested parent up to its root, requiring every ancestor to be approved and
    /// to belong to the same content item, type and culture.
    /// </summary>
    private async Task<Result> ValidateParentAsync(
        string contentType,
        Guid contentId,
        Guid? parentId,
        string culture,
        int maxDepth,
        CancellationToken cancellationToken)
    {
        if (parentId is null)
        {
            return Result.Success();
        }

        var currentId = parentId;
        var depth = 0;
        // With maxDepth 3, replying to a root passes at depth 1, replying to a reply passes at
        // depth 2, and replying to a third-level comment fails at depth 3; with maxDepth 1 every
        // reply fails. The counter also bounds the walk to at most maxDepth queries.
        while (currentId is { } id)
        {
            var parentState = await dbContext.Set<PostComment>()
                .AsNoTracking()
                .Where(comment => comment.Id == id
                               && comment.ContentType == contentType
                               && comment.ContentId == contentId
                               && comment.Culture == culture
                               && comment.Status == PostCommentStatus.Approved)
                .Select(comment => new { comment.ParentId })
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            if (parentState is null)
            {
                return Result.Failure(new Error("comment.parent_invalid", "دیدگاه والد معتبر نیست."));
            }

            if (++depth >= maxDepth)
            {
                return Result.Failure(new Error("comment.depth_exceeded", "حداکثر عمق پاسخ\u200Cها پر شده است."));
            }

            currentId = parentState.ParentId;
        }
        return Result.Success();
    }

    /// <summary>
    /// Only cultures listed in the culture context are accepted, and the listed code's casing is
    /// returned; anything else falls back to the current culture.
    /// </summary>
    private string ResolveCulture(string? requestedCulture)
    {
        if (!string.IsNullOrWhiteSpace(requestedCulture)
            && cultureContext.Languages.FirstOrDefault(item =>
                    string.Equals(item.Code, requestedCulture, StringComparison.OrdinalIgnoreCase))
                is { } language)
        {
            return language.Code;
        }

        return cultureContext.CurrentCulture;
    }

    /// <summary>
    /// Recurses only as deep as the loaded rows go, so the tree depth follows the ThreadDepth limit
    /// in BuildPublicAsync.
    /// </summary>
    private static PostCommentPublicItem BuildTree(
        PublicProjection row,
        ILookup<Guid, PublicProjection> children)
    {
        return new PostCommentPublicItem
        {
            Id = row.Id,
            ParentId = row.ParentId,
            AuthorDisplayName = row.AuthorName,
            AuthorUrl = row.AuthorWebsite,
            Body = row.Body,
            CreatedOnUtc = row.CreatedOnUtc,
            Children = children[row.Id].Select(child => BuildTree(child, children)).ToList()
        };
    }

    private static string? NormalizeBody(string? body)
    {
        // Windows line breaks become single newlines before the length check, so a CRLF counts as
        // one character.
        var value = body?.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        return string.IsNullOrWhiteSpace(value) || value.Length is < 2 or > 5_000
            ? null
            : value;
    }

    private static string? NormalizeWebsite(string? website)
    {
        var value = website?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "https://" + value;
        }
        return value.Length <= 1_000
            && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri.AbsoluteUri
            : null;
    }

    [GeneratedRegex(@"(?:https?://|www\.)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LinkRegex();

    /// <summary>
    /// A negative MaxLinksBeforeSpam turns off the link rule, and 0 makes any single link spam.
    /// </summary>
    private static bool IsSpam(string body, PostDiscussionSettings settings)
    {
        if (settings.MaxLinksBeforeSpam >= 0 && LinkRegex().Matches(body).Count > settings.MaxLinksBeforeSpam)
        {
            return true;
        }

        // Blocked terms are read one per line, trimmed, with blank lines skipped, and each matches
        // as a case-insensitive substring anywhere in the body.
        var blockedTerms = (settings.BlockedTerms ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return blockedTerms.Any(term => body.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Values are trimmed and lowercased before SHA-256, so addresses differing only in case or
    /// surrounding spaces give the same uppercase hex hash; blank input gives null.
    /// </summary>
    private static string? HashNormalized(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                value.Trim().ToLowerInvariant())));
    }

    /// <summary>
    /// Blank input becomes null; otherwise the trimmed value is cut to at most max characters.
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(value.Trim().Length, max)];
    }

    private static Result<CommentWriteOutcome> Failure(string code, string message) =>
        Result.Failure<CommentWriteOutcome>(new Error(code, message));

    /// <summary>
    /// Carries everything either SubmitAsync overload may need, so each overload maps only the
    /// fields it returns.
    /// </summary>
    private sealed record CommentWriteOutcome(
        PostCommentStatus Status,
        string Message,
        bool IsSilentSpam,
        Guid Id,
        string AuthorName,
        string Body,
        DateTimeOffset CreatedOnUtc);

    /// <summary>
    /// Holds only the columns the public view shows, keeping email, IP and user-agent data out of
    /// public reads.
    /// </summary>
    private sealed record PublicProjection(
        Guid Id,
        Guid? ParentId,
        string AuthorName,
        string? AuthorWebsite,
        string Body,
        DateTimeOffset CreatedOnUtc);
}
