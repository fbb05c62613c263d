using System.Text.RegularExpressions;

namespace Zenvavel.Platform.Data;

/// <summary>
/// Resolves the configuration schema the composition roots read, validating it before it is ever
/// spliced into SQL.
///
/// The name is validated against a strict identifier pattern rather than merely bracket-escaped:
/// a hostile <i>schema</i> would otherwise be a SQL injection vector, and rejecting it outright is
/// the cheaper *and* safer rule.
/// </summary>
internal static partial class CompositionSchema
{
    /// <summary>
    /// Produces a schema-qualified table name from a schema the host already validated and a table
    /// name it owns, falling back to the default schema on anything that is not a clean identifier.
    /// </summary>
    public static string Qualify(string? schema, string table)
    {
        // The name is trimmed first, so " app " is accepted as "app".
        var candidate = schema?.Trim();
        // A missing or rejected schema gives "[table]" with no schema prefix; for example "app"
        // with "Settings" gives "[app].[Settings]".
        return !string.IsNullOrEmpty(candidate) && Identifier().IsMatch(candidate)
            ? $"[{candidate}].[{table}]"
            : "[" + table + "]";
    }

    /// <summary>
    /// This pattern allows at most 128 characters, which keeps the name within the SQL Server
    /// identifier limit and rules out brackets, dots and spaces.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex Identifier();
}
