using Zenvavel.Framework.Core.Installation;

namespace Zenvavel.Framework.Web.Installation;

/// <summary>
/// The site counts as installed once the installer has written the <c>zenvavel</c> connection string;
/// without it the host runs in installer mode.
/// </summary>
public sealed class InstallationState(IConfiguration configuration) : IInstallationState
{
    public const string ConnectionStringName = "zenvavel";

    public bool IsInstalled => !string.IsNullOrWhiteSpace(configuration.GetConnectionString(ConnectionStringName));
}
