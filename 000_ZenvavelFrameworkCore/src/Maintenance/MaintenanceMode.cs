namespace Zenvavel.Framework.Core.Maintenance;

public enum MaintenanceMode
{
}
