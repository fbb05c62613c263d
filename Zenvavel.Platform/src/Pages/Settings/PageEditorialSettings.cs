using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Pages.Settings;

/// <summary>Pages editorial background intervals.</summary>
public sealed class PageEditorialSettings : ISettings
{
    /// <summary>
    /// Storage key for this settings group; renaming it orphans values already saved.
    /// </summary>
    public static string SettingsKey => "platform.pages.editorial";

    /// <summary>How often dirty page drafts are checkpointed; the floor is 30s.</summary>
    [Range(30, 600)]
    public int AutosaveIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Seconds between scheduled-publish sweeps, 10 to 300.
    /// </summary>
    [Range(10, 300)]
    public int ScheduledPublisherIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Most pages published per sweep, 1 to 500; pages beyond the batch wait for the next sweep.
    /// </summary>
    [Range(1, 500)]
    public int ScheduledPublisherBatchSize { get; set; } = 100;
}
