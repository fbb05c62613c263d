using System;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Plugins.Domain;

/// <summary>
/// The durable fact that a plugin was installed — its identity in install terms.
/// </summary>
public sealed class InstalledPlugin : Entity, IAuditable
{
    /// <summary>
    /// At most 128 characters and unique across installs; required both here and in the table
    /// mapping.
    /// </summary>
    public required string PluginId { get; set; }

    /// <summary>
    /// At most 32 characters; kept as a string, so no version ordering is implied by the type.
    /// </summary>
    public required string Version { get; set; }

    /// <summary>
    /// Persisted on/off flag; it is what the list row's IsEnabled reports, separate from whether
    /// the plugin loaded.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Not nullable here, while the list row's InstalledOnUtc is nullable, so a row may show no
    /// install date.
    /// </summary>
    public DateTimeOffset InstalledOnUtc { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }
}
