namespace Zenvavel.Framework.Core.Security;

/// <summary>Declares a feature's permissions.</summary>
public interface IPermissionProvider
{
    IEnumerable<PermissionDefinition> GetPermissions();
}
