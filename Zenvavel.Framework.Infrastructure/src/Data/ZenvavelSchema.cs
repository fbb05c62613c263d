using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zenvavel.Framework.Infrastructure.Data;

/// <summary>
/// Rules for the SQL Server schema (namespace) the Zenvavel tables live in. The schema is configurable per
/// deployment (<c>Zenvavel:Database:Schema</c>) so several Zenvavel databases can share one server.
/// </summary>
public static partial class ZenvavelSchema
{
    /// <summary>The SQL Server default schema.</summary>
    public const string Default = "dbo";

    // Restricted to a plain SQL identifier (no brackets, dots or whitespace) because the name is spliced
    // into SQL both by EF (the history table is schema-qualified) and by the migration generator.
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex NamePattern();

    /// <summary>Schema names SQL Server already owns or reserves; using one for Zenvavel tables would be wrong or harmful.</summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "dbo",
        "sys",
        "guest",
        "INFORMATION_SCHEMA",
        "db_owner",
        "db_accessadmin",
        "db_securityadmin",
        "db_ddladmin",
        "db_backupoperator",
        "db_datareader",
        "db_datawriter",
        "db_denydatareader",
        "db_denydatawriter"
    };

    /// <summary>
    /// Canonical configured form of a schema: <c>null</c> when it is blank or names the default
    /// <see cref="Default">schema</see>, so the default keeps the unqualified model.
    /// </summary>
    public static string? Normalize(string? schema)
    {
        if (string.IsNullOrWhiteSpace(schema))
        {
            // A blank value means the default schema.
            return null;
        }

        // Surrounding whitespace is dropped, so " Data " configures Data.
        var trimmed = schema.Trim();
        // Any casing of dbo, e.g. DBO, also maps to null. No validation happens here; IsValidName
        // is a separate check.
        return trimmed.Equals(Default, StringComparison.OrdinalIgnoreCase) ? null : trimmed;
    }

    /// <summary>True for names that are both a safe SQL identifier and not reserved by SQL Server.</summary>
    public static bool IsValidName(string? schema)
        => !string.IsNullOrWhiteSpace(schema)
           && NamePattern().IsMatch(schema.Trim())
           && !Reserved.Contains(schema.Trim());

    /// <summary>True when the name is one SQL Server owns (see <see cref="Reserved"/>) — never valid for a Zenvavel schema.</summary>
    public static bool IsReserved(string? schema)
        => !string.IsNullOrWhiteSpace(schema) && Reserved.Contains(schema.Trim());
}
