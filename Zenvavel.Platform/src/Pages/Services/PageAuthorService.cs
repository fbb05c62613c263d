/*
 * Works out which users can be listed and saved as a page's author. GetOptionsAsync builds the
 * choices shown to the editor, and ResolveAsync checks the author sent with a save. Both rely on
 * the first registered user directory and the assign permission. Without a directory, only the
 * current or existing author can be used.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Pages.Services;

public sealed class PageAuthorService(ICurrentUser currentUser, IPermissionChecker permissionChecker, IEnumerable<IUserDirectory> directories)
{
    /// <summary>
    /// Only the first registered directory is used; with none, assigning other authors is turned
    /// off.
    /// </summary>
    private readonly IUserDirectory? _directory = directories.FirstOrDefault();
    public Guid? CurrentUserId => currentUser.UserId;
    public string? CurrentUserName => currentUser.UserName;
    public async Task<bool> CanAssignAsync(CancellationToken cancellationToken = default)
        => _directory is not null && await permissionChecker.IsGrantedAsync("content.pages.assign_author", cancellationToken).ConfigureAwait(false);
    public async Task<PageAuthorOptions> GetOptionsAsync(Guid authorId, CancellationToken cancellationToken = default)
    {
        var canAssign = await CanAssignAsync(cancellationToken).ConfigureAwait(false);
        var options = canAssign
            ? (await _directory!.GetUsersGrantedPermissionAsync("content.pages.manage", 500, cancellationToken).ConfigureAwait(false)).ToList()
            : [];
        UserDirectoryEntry? selected = null;
        if (_directory is not null && authorId != Guid.Empty)
        {
            selected = await _directory.FindAsync(authorId, cancellationToken).ConfigureAwait(false);
            // The stored author is added even when it falls outside the capped or filtered list,
            // so the current value stays selectable.
            if (selected is not null && options.All(item => item.Id != selected.Id)) options.Add(selected);
        }
        if (selected is null && currentUser.UserId == authorId)
        {
            // When the directory cannot resolve the author but it is the current user, an entry is
            // built from the current user's name.
            selected = new(authorId, currentUser.UserName ?? "کاربر جاری", currentUser.UserName ?? authorId.ToString(), null, true, null);
            if (options.All(item => item.Id != authorId)) options.Add(selected);
        }
        options.Sort((left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCulture));
        return new(canAssign, options, selected?.DisplayName ?? currentUser.UserName ?? "نویسندهٔ ثبت‌شده");
    }
    public async Task<Result<Guid>> ResolveAsync(Guid requestedAuthorId, Guid? existingAuthorId, CancellationToken cancellationToken = default)
    {
        if (!currentUser.UserId.HasValue) return Result.Failure<Guid>(new("page.author_missing", "کاربر واردشده معتبر نیست."));
        // A new page, with an existing author that is null or empty, falls back to the current
        // user, so an empty request keeps the current user as author.
        var fallback = existingAuthorId is null || existingAuthorId == Guid.Empty ? currentUser.UserId.Value : existingAuthorId.Value;
        if (requestedAuthorId == Guid.Empty || requestedAuthorId == fallback) return Result.Success(fallback);
        if (requestedAuthorId == currentUser.UserId && existingAuthorId is null) return Result.Success(currentUser.UserId.Value);
        // Any other author needs a directory, the assign permission for the caller and the manage
        // permission for the chosen user.
        if (_directory is null
            || !await permissionChecker.IsGrantedAsync("content.pages.assign_author", cancellationToken).ConfigureAwait(false)
            || !await _directory.IsUserGrantedPermissionAsync(requestedAuthorId, "content.pages.manage", cancellationToken).ConfigureAwait(false))
            return Result.Failure<Guid>(new("page.author_forbidden", "اجازه انتخاب این نویسنده را ندارید."));
        return Result.Success(requestedAuthorId);
    }
}
public sealed record PageAuthorOptions(bool CanAssign, IReadOnlyList<UserDirectoryEntry> Authors, string SelectedDisplayName);
public sealed record PageAutosaveResult(DateTimeOffset UpdatedOnUtc, bool Unchanged);
