/*
 * After each connection a context opens, this runs one batch that stores the context's current
 * site and an exempt flag in the SQL Server session context, where the database's row-level
 * policies can read them. The sync and async open hooks both build that batch through
 * CreateCommand. A null command means there is no context or enforcement is off, and then nothing
 * runs.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Infrastructure.Tenancy;

namespace Zenvavel.Platform.Data;

/// <summary>
/// Makes every opened connection carry its site, for the database's row-level site isolation: once the
/// process has armed <see cref="SiteRowSecurityMode.Enforced"/>, each connection sets the session context
/// keys <c>SiteId</c> (the context's current site) and <c>SiteExempt</c> (1 inside a
/// <see cref="SiteRowSecurityMode.Exempt"/> scope).
/// </summary>
public sealed class SiteSessionInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// One shared instance: the class keeps no fields, so every context can register the same
    /// object.
    /// </summary>
    public static SiteSessionInterceptor Instance { get; } = new();

    private SiteSessionInterceptor() { }

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        using var command = CreateCommand(connection, eventData.Context);
        command?.ExecuteNonQuery();
        base.ConnectionOpened(connection, eventData);
    }

    public override async Task ConnectionOpenedAsync(
        DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        await using var command = CreateCommand(connection, eventData.Context);
        if (command is not null)
        {
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken).ConfigureAwait(false);
    }

    private static DbCommand? CreateCommand(DbConnection connection, DbContext? context)
    {
        // With no context there is no site to read, so this case and an unarmed process both leave
        // the session context untouched.
        if (context is null || !IsEnforced(context))
        {
            return null;
        }

        var command = connection.CreateCommand();
        command.CommandText =
            "EXEC sp_set_session_context @key = N'SiteId', @value = @siteId; " +
            "EXEC sp_set_session_context @key = N'SiteExempt', @value = @exempt;";
        AddParameter(command, "@siteId", SiteDataScope.CurrentSiteId(context));
        // The exempt flag is read once, when the connection opens, so it reflects the scope active
        // at that moment rather than when later queries run.
        AddParameter(command, "@exempt", SiteRowSecurityMode.IsExempt ? 1 : 0);
        return command;
    }

    private static bool IsEnforced(DbContext context)
    {
        // The mode comes from the application's service provider, reached through
        // CoreOptionsExtension, not from EF's internal services. A context built without an
        // application service provider yields false.
        var provider = context.GetService<IDbContextOptions>()
            .FindExtension<CoreOptionsExtension>()?.ApplicationServiceProvider;
        return provider?.GetService<SiteRowSecurityMode>()?.Enforced == true;
    }

    private static void AddParameter(DbCommand command, string name, int value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
