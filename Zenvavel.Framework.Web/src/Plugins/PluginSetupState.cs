using System.Text.Json;
using Zenvavel.Framework.Core.Plugins;

namespace Zenvavel.Framework.Web.Plugins;

/// <summary>
/// The plugins whose setup step is done, kept in <c>App_Data/plugin-setup.json</c> so the answer
/// survives restarts. A plugin without a setup page needs no setup.
/// </summary>
internal sealed class PluginSetupState(IPluginCatalog catalog, IHostEnvironment environment) : IPluginSetupState
{
    private readonly Lock _gate = new();

    private string FilePath => Path.Combine(environment.ContentRootPath, "App_Data", "plugin-setup.json");

    public bool IsComplete(string pluginId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);

        if (string.IsNullOrWhiteSpace(catalog.Find(pluginId)?.SetupUrl))
        {
            return true;
        }

        lock (_gate)
        {
            return Read().Contains(pluginId);
        }
    }

    public void MarkComplete(string pluginId) => Change(pluginId, complete: true);

    public void Reset(string pluginId) => Change(pluginId, complete: false);

    private void Change(string pluginId, bool complete)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);

        lock (_gate)
        {
            var completed = Read();
            if (!(complete ? completed.Add(pluginId) : completed.Remove(pluginId)))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(completed.Order(StringComparer.Ordinal).ToArray()));
            File.Move(temp, FilePath, overwrite: true);
        }
    }

    private HashSet<string> Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(FilePath)) ?? [], StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            // A damaged file asks every plugin for its setup again rather than failing the admin screens.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
