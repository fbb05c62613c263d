namespace Zenvavel.Platform.Features.Installer.Models;

/// <summary>How this installation is licensed.</summary>
public enum InstallLicenseMode
{
    /// <summary>A PPM license key supplied by the operator.</summary>
    Key = 0,

    /// <summary>The no-key, limited-use operating mode.</summary>
    Free = 1,
}
