namespace Zenvavel.Framework.Core.Plugins;

/// <summary>
/// A plugin's schema step, run once at startup so the plugin's own tables exist before it is used.
/// </summary>
public interface IPluginMigrator
{
    Task MigrateAsync(CancellationToken cancellationToken = default);
}
