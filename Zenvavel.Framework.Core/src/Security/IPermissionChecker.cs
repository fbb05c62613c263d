namespace Zenvavel.Framework.Core.Security;

/// <summary>Answers permission checks for the current user.</summary>
public interface IPermissionChecker
{
    /// <summary>Whether the current user holds <paramref name="permission"/>; false for anonymous callers.</summary>
    Task<bool> IsGrantedAsync(string permission, CancellationToken cancellationToken = default);

    /// <summary>Every permission the user holds, through roles and direct grants.</summary>
    Task<IReadOnlySet<string>> GetEffectivePermissionsAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>Drops every cached permission set, after roles or grants change.</summary>
    void InvalidateCache();
}
