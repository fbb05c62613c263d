using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.SqlServer.Internal;
using Microsoft.EntityFrameworkCore.Update;

namespace Zenvavel.Framework.Infrastructure.Data;

/// <summary>
/// Generates migrations for a <see cref="ZenvavelSchemaOptionsExtension.Schema">Zenvavel schema</see>. The
/// base generator leaves schema-bearing operations on the default schema and emits raw SQL with bare,
/// unqualified table names. This generator make those operations schema-aware:
/// <list type="bullet">
/// <item>Each schema-bearing operation (and any nested one, such as the create-tables inside a table
/// rebuild) is pointed at the configured schema where it names none.</item>
/// <item>Raw <see cref="SqlOperation"/> statements are qualified by prefixing each model table they
/// reference with the schema — <c>INSERT INTO [User]</c> becomes <c>INSERT INTO [Data].[User]</c>.
/// References that already qualify the name, or name a table outside the model, are left untouched.</item>
/// <item>An <see cref="EnsureSchemaOperation"/> creates the schema when it does not yet exist.</item>
/// </list>
/// </summary>
internal sealed class ZenvavelMigrationsSqlGenerator : SqlServerMigrationsSqlGenerator
{
    /// <summary>
    /// Null or empty when the context was configured without a schema; Generate then falls through
    /// to the base generator unchanged.
    /// </summary>
    private readonly string? _schema;

    /// <summary>The keywords after which raw SQL names a table.</summary>
    private const string TableKeyword = @"\b(?i:FROM|JOIN|INTO|INSERT|UPDATE|TABLE|DELETE|MERGE|USING|REFERENCES|ON|IDENTITY_INSERT)";

    public ZenvavelMigrationsSqlGenerator(
        MigrationsSqlGeneratorDependencies dependencies,
        ICommandBatchPreparer commandBatchPreparer,
        IDbContextOptions contextOptions)
        : base(dependencies, commandBatchPreparer)
    {
        // The extension is only added for a non-default schema, so its absence means tables stay
        // in the default schema.
        _schema = contextOptions.FindExtension<ZenvavelSchemaOptionsExtension>()?.Schema;
    }

    public override IReadOnlyList<MigrationCommand> Generate(
        IReadOnlyList<MigrationOperation> operations,
        IModel? model = null,
        MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        if (string.IsNullOrEmpty(_schema))
        {
            // No schema configured: behave exactly like the base generator.
            return base.Generate(operations, model, options);
        }

        var zenvavelTables = CollectTableNames(model);
        // EnsureSchema goes first so the schema exists before any operation creates or moves a
        // table into it; the extra slot in the capacity is for it.
        var schemaAware = new List<MigrationOperation>(operations.Count + 1)
        {
            new EnsureSchemaOperation { Name = _schema }
        };

        foreach (var operation in operations)
        {
            // A SqlOperation has no schema property to stamp, so its text is rewritten in place
            // instead.
            if (operation is SqlOperation sql)
            {
                sql.Sql = QualifyRawSql(sql.Sql, zenvavelTables);
            }
            else
            {
                StampSchema(operation);
            }

            schemaAware.Add(operation);
        }

        return base.Generate(schemaAware, model, options);
    }

    /// <summary>
    /// The unqualified names of every table the Zenvavel model maps, longest first so prefixing never splits a
    /// name that another (shorter) name is a prefix of.
    /// </summary>
    private static IReadOnlyCollection<string> CollectTableNames(IModel? model)
    {
        if (model is null)
        {
            // Without a model no table names are known, so raw SQL passes through unqualified.
            return Array.Empty<string>();
        }

        // The set collapses a table name that appears more than once in the relational model into
        // one entry.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in model.GetRelationalModel().Tables)
        {
            if (!string.IsNullOrEmpty(table.Name))
            {
                names.Add(table.Name);
            }
        }

        // For example, UserRole (8 characters) is handled before User (4).
        return names.OrderByDescending(static name => name.Length).ToList();
    }

    /// <summary>
    /// Points a schema-bearing operation — and any nested operations reachable from its properties, such as
    /// the create/drop-table operations inside a table rebuild — at the configured schema. Schema-less
    /// operations are untouched: <c>Microsoft.EntityFrameworkCore.Migrations.Operations.MigrationOperation</c>
    /// has no uniform schema property, so the convention is reflective — any settable
    /// <c>string? Schema</c>, <c>PrincipalSchema</c> or <c>NewSchema</c> that is still unset is filled in.
    /// </summary>
    private void StampSchema(MigrationOperation operation)
    {
        // Only unset values are filled, so an operation that already names a schema, even dbo,
        // keeps it.
        SetIfNull(operation, nameof(AddPrimaryKeyOperation.Schema));
        SetIfNull(operation, nameof(AddForeignKeyOperation.PrincipalSchema));
        SetIfNull(operation, nameof(RenameTableOperation.NewSchema));

        // The walk descends into nested operations so the tables a rebuild creates or drops land
        // in the same schema as the outer operation.
        foreach (var property in operation.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Indexers are skipped because GetValue without index arguments would throw on them.
            if (property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            var value = property.GetValue(operation);
            if (value is MigrationOperation nested)
            {
                StampSchema(nested);
            }
            else if (value is System.Collections.IEnumerable collection && value is not string)
            {
                foreach (var item in collection)
                {
                    if (item is MigrationOperation nestedItem)
                    {
                        StampSchema(nestedItem);
                    }
                }
            }
        }
    }

    private void SetIfNull(MigrationOperation operation, string propertyName)
    {
        var property = operation.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        // A nullable string property still reports typeof(string), and read-only or non-string
        // properties of the same name are left alone.
        if (property is not null
            && property.CanRead
            && property.CanWrite
            && property.PropertyType == typeof(string)
            && property.GetValue(operation) is null)
        {
            property.SetValue(operation, _schema);
        }
    }

    /// <summary>
    /// Rewrites bare references to Zenvavel tables so they point at the configured schema: <c>FROM [User]</c>
    /// and <c>FROM User</c> both become <c>FROM [Data].[User]</c>. A reference that is already
    /// schema-qualified, or that names no Zenvavel table, is left alone.
    /// </summary>
    private string QualifyRawSql(string sql, IReadOnlyCollection<string> tableNames)
    {
        foreach (var name in tableNames)
        {
            // Escaping makes a table name containing regex metacharacters match literally.
            var escaped = Regex.Escape(name);

            // A bracket-quoted name that follows a table-introducing keyword: FROM [User] ->
            // FROM [Data].[User]. Qualified names, bracketed column names and string values keep
            // their text.
            sql = Regex.Replace(
                sql,
                @"(?<=" + TableKeyword + @"\s*)\[" + escaped + @"\]",
                $"[{_schema}].[{name}]");

            // A contiguous, unbracketed name that follows a table-introducing keyword:
            // FROM User -> FROM [Data].[User]. The lookarounds keep column names, string values,
            // qualified names, bracketed names and longer identifiers (Users, dbo.User, [User]) intact.
            sql = Regex.Replace(
                sql,
                @"(?<=" + TableKeyword + @"\s+)" + escaped + @"(?![\w\]])",
                $"[{_schema}].[{name}]");
        }

        return sql;
    }
}
