using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Features.Audit.Models;

/// <summary>Everything the settings tab renders: the stored settings in their form shape, plus the environment default and the
/// level that actually applies once the stored value is resolved against it.</summary>
public sealed class SystemLogSettingsModel
{
    /// <summary>The stored settings, as the editable form.</summary>
    public required SystemLogSettingsInput Input { get; init; }

    /// <summary>The level resolved from configuration and environment with nothing stored – i.e. what a viewer with
    /// <see cref="SystemLogSettingsInput.MinimumLevel"/> left empty gets.</summary>
    public required LogLevel EnvironmentDefaultLevel { get; init; }

    /// <summary>The level capture will use if saved as-is: the stored one, or <see cref="EnvironmentDefaultLevel"/> when there
    /// is none.</summary>
    public required LogLevel EffectiveLevel { get; init; }
}
