/*
 * Decides which user a post may be credited to and builds the author picker data. Reassigning
 * needs three things: the author feature flag, a registered user directory, and the assign-author
 * permission for the caller. Candidates are directory users who hold the manage-posts permission.
 * GetOptionsAsync lists those candidates, sorted, and keeps the stored author among them.
 * ResolveAsync checks a requested author id against the stored author or the caller before saving.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Posts.Services;

public sealed record PostAuthorOptions(
    bool CanAssign,
    IReadOnlyList<UserDirectoryEntry> Authors,
    string? SelectedDisplayName
);

public sealed class PostAuthorService
{
    private readonly ICurrentUser _currentUser;
    private readonly IPermissionChecker _permissionChecker;
    private readonly IUserDirectory? _directory;

    public PostAuthorService(
        ICurrentUser currentUser,
        IPermissionChecker permissionChecker,
        IEnumerable<IUserDirectory> directories
    )
    {
        _currentUser = currentUser;
        _permissionChecker = permissionChecker;
        // Only the first registered directory is used; when none is registered, CanAssignAsync is
        // always false and ResolveAsync rejects every change of author.
        _directory = directories.FirstOrDefault();
    }

    public Guid? CurrentUserId => _currentUser.UserId;
    public string? CurrentUserName => _currentUser.UserName;

    public async Task<bool> CanAssignAsync(
        bool authorFeatureEnabled,
        CancellationToken cancellationToken = default
    ) =>
        authorFeatureEnabled
        && _directory is not null
        && await _permissionChecker
            .IsGrantedAsync("content.posts.assign_author", cancellationToken)
            .ConfigureAwait(false);

    public async Task<PostAuthorOptions> GetOptionsAsync(
        Guid authorId,
        bool authorFeatureEnabled,
        CancellationToken cancellationToken = default
    )
    {
        var canAssign = await CanAssignAsync(authorFeatureEnabled, cancellationToken)
            .ConfigureAwait(false);
        // The directory is asked for at most 500 candidates. When assignment is not allowed the
        // list is empty but still mutable, so the stored author can be appended below.
        var options = canAssign
            ? (await _directory!.GetUsersGrantedPermissionAsync(
                    "content.posts.manage",
                    500,
                    cancellationToken
                )
                .ConfigureAwait(false))
                .ToList()
            : [];

        UserDirectoryEntry? selected = null;
        if (_directory is not null && authorId != Guid.Empty)
        {
            selected = await _directory.FindAsync(authorId, cancellationToken).ConfigureAwait(false);
            // Adds the stored author even if they lack the manage permission or fell outside the
            // 500 cap, so the current value stays selectable.
            if (selected is not null && options.All(item => item.Id != selected.Id))
                options.Add(selected);
        }
        // If the directory cannot resolve the id but it belongs to the signed-in user, an entry is
        // built from the current user's name, with fixed fallback text when that name is null.
        if (selected is null && _currentUser.UserId == authorId)
        {
            selected = new UserDirectoryEntry(
                authorId,
                _currentUser.UserName ?? "کاربر جاری",
                _currentUser.UserName ?? authorId.ToString(),
                null,
                true
            );
            if (options.All(item => item.Id != authorId))
                options.Add(selected);
        }

        options.Sort(
            (left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCulture)
        );
        return new PostAuthorOptions(canAssign, options, selected?.DisplayName ?? _currentUser.UserName ?? "نویسندهٔ ثبت‌شده");
    }

    public async Task<Result<Guid>> ResolveAsync(
        Guid requestedAuthorId,
        Guid? existingAuthorId,
        bool authorFeatureEnabled,
        CancellationToken cancellationToken = default
    )
    {
        // Without a signed-in user id no author can be resolved, not even the existing one.
        if (_currentUser.UserId is not { } currentUserId)
            return Result.Failure<Guid>(new Error("post.author_missing", "کاربر واردشده معتبر نیست."));
        // Example: a post stored with author A keeps A when the request is empty or A; a new post
        // with an empty request gets the caller.
        var fallback = existingAuthorId ?? currentUserId;
        if (!authorFeatureEnabled || requestedAuthorId == Guid.Empty || requestedAuthorId == fallback)
            return Result.Success(fallback);
        if (requestedAuthorId == currentUserId && existingAuthorId is null)
            return Result.Success(currentUserId);
        // Any other change needs both checks: the caller may assign authors and the target user
        // may manage posts.
        if (_directory is null
            || !await _permissionChecker
                .IsGrantedAsync("content.posts.assign_author", cancellationToken)
                .ConfigureAwait(false)
            || !await _directory
                .IsUserGrantedPermissionAsync(
                    requestedAuthorId,
                    "content.posts.manage",
                    cancellationToken
                )
                .ConfigureAwait(false))
        {
            return Result.Failure<Guid>(
                new Error("post.author_forbidden", "اجازه انتخاب این نویسنده را ندارید.")
            );
        }

        return Result.Success(requestedAuthorId);
    }
}
