using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Licensing bypass switch. It is always disabled, so the version-control server and the
/// site lock always apply.
/// </summary>
public sealed class SiteLicenseBypass : ISiteLicenseBypass
{
    public SiteLicenseBypass(
        IOptions<UpdateOptions> options,
        IHostEnvironment environment,
        ILogger<SiteLicenseBypass> logger)
    {
        // A null dependency fails construction.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(logger);

        // Fixed at construction: no option or environment value changes it.
        IsEnabled = false;
    }

    /// <inheritdoc />
    public bool IsEnabled { get; }
}
