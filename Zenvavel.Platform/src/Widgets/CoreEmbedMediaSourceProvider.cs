/*
 * Describes the widget subsystem's content-security origins as a single descriptor that joins a
 * fixed list of embed hosts with extra origins read from configuration each time GetMediaSources
 * is enumerated.
 */
using Microsoft.Extensions.Configuration;
using Zenvavel.Framework.Core.Security.ContentSecurity;

namespace Zenvavel.Platform.Features.Widgets;

/// <summary>
/// CSP origins for rendered widget media.
/// </summary>
internal sealed class CoreEmbedMediaSourceProvider : IMediaSourceProvider
{
    /// <summary>
    /// These origins are always emitted as frame origins; configured FrameOrigins are appended
    /// after them, and a repeated entry is kept rather than deduplicated.
    /// </summary>
    private static readonly string[] KnownEmbedOrigins =
    [
        "https://www.youtube.com",
        "https://www.youtube-nocookie.com",
        "https://player.vimeo.com",
        "https://www.aparat.com",
        "https://aparat.com",
        "https://w.soundcloud.com",
        "https://www.google.com",
        "https://maps.google.com",
    ];

    private readonly IConfiguration _configuration;
    private const string SectionPath = "Zenvavel:Widgets";

    public CoreEmbedMediaSourceProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public IEnumerable<MediaSourceDescriptor> GetMediaSources()
    {
        yield return new MediaSourceDescriptor
        {
            Name = "platform.widgets",
            FrameOrigins = [.. KnownEmbedOrigins, .. Configured("FrameOrigins")],
            MediaOrigins = Configured("MediaOrigins"),
            ConnectOrigins = Configured("ConnectOrigins"),
        };
    }

    /// <summary>
    /// Binds a section such as Zenvavel:Widgets:MediaOrigins to a string array; an absent section
    /// yields an empty array, never null.
    /// </summary>
    private string[] Configured(string key) =>
        _configuration.GetSection($"{SectionPath}:{key}").Get<string[]>() ?? [];
}
