/*
 * Editorial timing settings stored under "platform.posts.editorial": autosave every 60 seconds and
 * scheduled publishing every 30 seconds with a batch size of 100, each limited by its range.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Posts.Settings;

public sealed class PostEditorialSettings : ISettings
{
    public static string SettingsKey => "platform.posts.editorial";

    [Range(30, 600)]
    public int AutosaveIntervalSeconds { get; set; } = 60;

    [Range(10, 300)]
    public int ScheduledPublisherIntervalSeconds { get; set; } = 30;

    [Range(1, 500)]
    public int ScheduledPublisherBatchSize { get; set; } = 100;
}
