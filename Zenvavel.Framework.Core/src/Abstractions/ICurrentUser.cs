namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>The user of the current request or job, if any.</summary>
public interface ICurrentUser
{
    Guid? UserId { get; }

    string? UserName { get; }

    bool IsAuthenticated { get; }
}
