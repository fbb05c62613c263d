namespace Zenvavel.Framework.Core.Installation;

public interface IInstallationState
{
    /// <summary>
    /// Reports whether the installation is complete.
    /// </summary>
    bool IsInstalled { get; }
}
