using Microsoft.Data.SqlClient;

using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Plugins.Services;

/// <summary>
/// Reads which plugin ids are enabled straight off the <c>InstalledPlugins</c> table with a
/// raw <see cref="SqlDataReader"/> rather than through <c>PlatformDbContext</c>.
/// </summary>
internal static class InstalledPluginStateReader
{
    /// <summary>
    /// Always returns a set, never null. It is empty for a blank connection string or on any read
    /// or connection error.
    /// </summary>
    public static IReadOnlySet<string> ReadEnabledIds(string connectionString, string schema)
    {
        // Case-insensitive, so callers can test ids without matching the stored case. Ids
        // differing only by case count once.
        var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return enabled;
        }

        try
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT PluginId FROM {CompositionSchema.Qualify(schema, "InstalledPlugins")} WHERE IsEnabled = 1";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                enabled.Add(reader.GetString(0));
            }
        }
        catch (Exception exception)
        {
            // Reported rather than thrown, so the app still boots with no plugins enabled.
            CompositionDiagnostics.Report("enabled plugins", exception);
        }

        return enabled;
    }
}
