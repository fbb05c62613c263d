namespace Zenvavel.Framework.Core.Security;

/// <summary>Lists the roles.</summary>
public interface IRoleDirectory
{
    /// <summary>Every role name, sorted.</summary>
    Task<IReadOnlyList<string>> GetRoleNamesAsync(CancellationToken cancellationToken = default);
}
