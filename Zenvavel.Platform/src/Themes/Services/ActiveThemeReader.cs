using System.Text.Json;
using Microsoft.Data.SqlClient;
using Zenvavel.Framework.Web.Theming;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Themes.Services;

// The startup-time counterpart of IThemeSettingsService: the theme is needed before the host —
// and therefore settings, caching and the Admin chrome — is built. It reads the Settings table
// directly. Before any setup has run there is no database, which plainly means "no theme
// chosen": the built-in default.
internal static class ActiveThemeReader
{
    // Used when the caller has no site context.
    public static string Read(string? connectionString, string schema)
        => ReadAll(connectionString, schema)[0];

    // The global row first, then one per site that chose its own palette, so the startup pass
    // can pre-build each palette.
    public static IReadOnlyList<string> ReadAll(string? connectionString, string schema)
    {
        // With no connection string, setup has not run, so the built-in default is returned
        // without touching the database.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return ["default"];
        }

        try
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();

            // The schema is qualified by CompositionSchema, since it is spliced into the SQL text
            // rather than passed as a parameter.
            var settings = CompositionSchema.Qualify(schema, "Settings");
            List<(int SiteId, string Payload)> rows;
            try
            {
                // Ordering by SiteId brings the global row first, so per-site names follow in site
                // order.
                rows = Query(connection, $"SELECT Payload, [SiteId] FROM {settings} WHERE [Key] = @key ORDER BY [SiteId]");
            }
            catch (SqlException ex) when (ex.Number == 207)
            {
                // [SiteId] was added by a later migration; before it there is only the
                // one, site-less row.
                rows = Query(connection, $"SELECT Payload FROM {settings} WHERE [Key] = @key");
            }

            // If no row has SiteId 1, the global entry stays "default" and index 0 always exists.
            var global = "default";
            var perSite = new List<string>();
            foreach (var (siteId, payload) in rows)
            {
                var name = ThemeOf(payload);
                // Site 1 is treated as the global row; every other site appends a palette, and
                // duplicates are kept.
                if (siteId == 1)
                {
                    global = name;
                }
                else
                {
                    perSite.Add(name);
                }
            }

            return [global, .. perSite];
        }
        catch (Exception ex)
        {
            // Read before logging is wired, so a broken Settings table would otherwise be
            // invisible.
            CompositionDiagnostics.Report("the active theme", ex);
            // Any failure, including bad JSON in a payload, falls back to the default alone and
            // drops per-site palettes.
            return ["default"];
        }
    }

    private static string ThemeOf(string payload)
    {
        var settings = JsonSerializer.Deserialize<ThemeSettings>(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // A missing or blank ActivePublicTheme, or a payload of literal null, maps to "default".
        return string.IsNullOrWhiteSpace(settings?.ActivePublicTheme) ? "default" : settings!.ActivePublicTheme!;
    }

    private static List<(int SiteId, string Payload)> Query(SqlConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add(new SqlParameter("@key", ThemeSettings.SettingsKey));

        var result = new List<(int, string)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Null or empty payloads are skipped, as if the row were absent.
            if (reader.IsDBNull(0)) continue;

            var payload = reader.GetString(0);
            if (payload.Length == 0) continue;

            // The fallback query returns only Payload, so its single row is treated as site 1, the
            // global one.
            var siteId = reader.FieldCount > 1 ? reader.GetInt32(1) : 1;
            result.Add((siteId, payload));
        }

        return result;
    }
}
