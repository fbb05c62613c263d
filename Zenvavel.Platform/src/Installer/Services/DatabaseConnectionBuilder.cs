using Zenvavel.Platform.Features.Installer.Models;
using Microsoft.Data.SqlClient;

namespace Zenvavel.Platform.Features.Installer.Services;

/// <summary>Builds SQL Server connection strings.</summary>
public sealed class DatabaseConnectionBuilder
{
    /// <summary>
    /// Builds the connection string for the application database.
    /// </summary>
    /// <param name="info">Connection information.</param>
    public string Build(DatabaseConnectionInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // The application database gets a 30 second connect timeout. The master variant below
        // defaults to 8 so a bad server fails fast during setup.
        return Build(info, info.Database, 30);
    }

    /// <summary>
    /// Builds a short-timeout connection string for the master database.
    /// </summary>
    /// <param name="info">Connection information.</param>
    /// <param name="connectTimeoutSeconds">Connection timeout in seconds.</param>
    public string BuildForMaster(DatabaseConnectionInfo info, int connectTimeoutSeconds = 8)
    {
        ArgumentNullException.ThrowIfNull(info);
        return Build(info, "master", connectTimeoutSeconds);
    }

    /// <summary>
    /// Trims Server and UserName but passes Password as given, so leading or trailing spaces in a
    /// password are kept. Server must not be null, because Trim is called on it directly.
    /// </summary>
    private static string Build(DatabaseConnectionInfo info, string database, int connectTimeoutSeconds)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = info.Server.Trim(),
            InitialCatalog = database,
            TrustServerCertificate = info.TrustServerCertificate,
            Encrypt = info.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            ConnectTimeout = connectTimeoutSeconds,
            ApplicationName = "Zenvavel"
        };

        // Any mode other than Windows falls through to SQL login. A missing user name or password
        // becomes an empty string rather than being left unset.
        if (info.AuthMode == DatabaseAuthMode.Windows)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = info.UserName?.Trim() ?? string.Empty;
            builder.Password = info.Password ?? string.Empty;
        }

        return builder.ConnectionString;
    }
}
