namespace Zenvavel.Framework.Core.Maintenance;

public sealed class MaintenanceOptions
{
}
