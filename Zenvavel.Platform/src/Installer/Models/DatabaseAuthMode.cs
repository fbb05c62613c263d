namespace Zenvavel.Platform.Features.Installer.Models;

/// <summary>How the installer authenticates to a database server.</summary>
/// <remarks>
/// Windows integrated security is a first-class option rather than an escape
/// hatch: on an on-premises Windows network it is the common case, and a
/// credential form cannot express it at all.
/// </remarks>
public enum DatabaseAuthMode
{
    /// <summary>Windows integrated security; no credentials are recorded.</summary>
    Windows = 0,

    /// <summary>SQL Server authentication with a login and password.</summary>
    Sql = 1,
}
