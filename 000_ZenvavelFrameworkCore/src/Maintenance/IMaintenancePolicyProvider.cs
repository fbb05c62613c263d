namespace Zenvavel.Framework.Core.Maintenance;

public interface IMaintenancePolicyProvider
{
}
