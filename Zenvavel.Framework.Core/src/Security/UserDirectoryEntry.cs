namespace Zenvavel.Framework.Core.Security;

/// <summary>A user as other features see it.</summary>
public sealed record UserDirectoryEntry(
    Guid Id,
    string DisplayName,
    string UserName,
    string? Email,
    bool IsActive,
    string? Mobile = null);
