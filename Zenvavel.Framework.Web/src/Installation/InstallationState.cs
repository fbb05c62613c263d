using Zenvavel.Framework.Core.Installation;

namespace Zenvavel.Framework.Web.Installation;

/// <summary>
/// The site counts as installed once the installer has written the <c>zenvavel</c> connection string;
/// without it the host runs in installer mode. Read once at start-up: the services were composed for that
/// state, so the wizard keeps its finish until the restart.
/// </summary>
public sealed class InstallationState(IConfiguration configuration) : IInstallationState
{
    public const string ConnectionStringName = "zenvavel";

    public bool IsInstalled { get; } = !string.IsNullOrWhiteSpace(configuration.GetConnectionString(ConnectionStringName));
}
