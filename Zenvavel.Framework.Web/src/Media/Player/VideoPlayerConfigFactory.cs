/*
 * Builds the settings object a web video player needs from one request plus the site's player
 * settings, and turns it into JSON. CreateAsync loads the settings once per instance, takes the UI
 * language and text direction from the current culture, resolves a video id, and fills in the
 * watermark placeholders. It then layers the request overrides on top of the settings through
 * BuildOptions, BuildChrome, BuildBrand and BuildWatermark. The loaded settings and the last
 * string table live in instance fields, so an instance keeps the settings it loaded first.
 * Serialize is independent of CreateAsync and only applies the shared JSON options.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Media.Player;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Web.Media.Player;

internal sealed class VideoPlayerConfigFactory(
    ISettingsService settingsService,
    ICurrentUser currentUser,
    ISiteContext siteContext,
    ITranslator translator,
    ICultureContext cultureContext,
    IHttpContextAccessor httpContextAccessor,
    IServiceProvider services) : IVideoPlayerConfigFactory
{
    /// <summary>
    /// The player UI has texts in only these two languages. Any other culture gets "en" strings.
    /// </summary>
    static readonly HashSet<string> PlayerLanguages = new(StringComparer.OrdinalIgnoreCase) { "fa", "en" };

    /// <summary>
    /// Cultures listed here are always right-to-left when the Persian UI is enabled, whatever
    /// cultureContext.IsRtl says.
    /// </summary>
    static readonly HashSet<string> RtlLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "fa", "ar", "he", "ur", "ps", "ku", "ckb", "dv", "sd", "ug", "yi"
    };

    /// <summary>
    /// Cultures listed here stay left-to-right even if cultureContext.IsRtl is true. Cultures in
    /// neither list follow IsRtl.
    /// </summary>
    static readonly HashSet<string> LtrLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "en", "fr", "de", "es", "it", "ru", "tr", "pt", "nl", "sv", "pl", "zh", "ja", "ko", "hi"
    };

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Used when the PlaybackRates setting is blank or none of its entries is a usable rate.
    /// </summary>
    static readonly IReadOnlyList<double> DefaultRates = [0.5, 0.75, 1, 1.25, 1.5, 2];

    /// <summary>
    /// Per-instance caches: the settings from the first CreateAsync call, and the string table for
    /// the last language built.
    /// </summary>
    VideoPlayerSettings? _settings;
    (string Language, Dictionary<string, string> Strings)? _strings;

    public async Task<VideoPlayerConfig> CreateAsync(VideoPlayerRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var settings = _settings ??= await settingsService.GetAsync<VideoPlayerSettings>(cancellationToken).ConfigureAwait(false);
        // Only the primary subtag counts, so "fa-IR" becomes "fa". A missing culture is treated as
        // Persian.
        var uiCulture = (cultureContext.CurrentCulture ?? "fa").Split('-')[0];
        // With PersianPlayerUi off, the language is always "en". With it on, "de-DE" still falls
        // back to "en" because "de" is not a player language.
        var lang = settings.PersianPlayerUi && PlayerLanguages.Contains(uiCulture) ? uiCulture.ToLowerInvariant() : "en";
        // Direction is separate from lang. For example, "ar" gives rtl with English strings. With
        // PersianPlayerUi off, the direction is always ltr.
        var rtl = settings.PersianPlayerUi && (RtlLanguages.Contains(uiCulture) || (cultureContext.IsRtl && !LtrLanguages.Contains(uiCulture)));
        var url = string.IsNullOrWhiteSpace(request.Url) ? null : request.Url.Trim();
        // An explicit format is normalised to trimmed lower case. Otherwise the format is inferred
        // from the URL, which may be null here.
        var format = string.IsNullOrWhiteSpace(request.Format) ? VideoPlayerFormats.FromUrl(url) : request.Format.Trim().ToLowerInvariant();
        var watermarkText = await ExpandWatermarkAsync(settings, cancellationToken).ConfigureAwait(false);

        // Kind matches "live" exactly and case-sensitively, and anything else becomes "vod".
        // Source is set only for a plain URL request, because Endpoints take its place.
        return new VideoPlayerConfig
        {
            VideoId = ResolveId(request, url),
            Kind = request.Kind is "live" ? "live" : "vod",
            Format = format,
            Source = request.Endpoints is null && url is not null
                ? new VideoPlayerSourceRef { Url = url, Format = format, Type = string.IsNullOrWhiteSpace(request.ContentType) ? null : request.ContentType }
                : null,
            Poster = request.Poster,
            Title = request.Title,
            Duration = request.Duration,
            TextTracks = request.TextTracks,
            Sources = request.Sources,
            Preview = request.Preview,
            Strings = BuildStrings(lang),
            Lang = lang,
            Direction = rtl ? "rtl" : "ltr",
            Options = BuildOptions(request, settings, watermarkText),
            Endpoints = request.Endpoints
        };
    }

    public string Serialize(VideoPlayerConfig config) => JsonSerializer.Serialize(config, Json);

    static string ResolveId(VideoPlayerRequest request, string? url)
    {
        // An explicit id wins. Without one, the same trimmed URL always maps to the same "u…" id.
        // Every request with no id and no URL shares "anonymous".
        if (!string.IsNullOrWhiteSpace(request.Id)) return request.Id.Trim();
        return url is not null ? "u" + StableHash(url) : "anonymous";
    }

    static string StableHash(string value)
    {
        // The result is a deterministic 64-bit hash. Unlike string.GetHashCode, it is identical
        // across processes and restarts, so ids stay stable.
        var hash = 14695981039346656037UL;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(value))
        {
            // Each UTF-8 byte is XORed in, and the product relies on 64-bit wraparound. "x16" pads
            // to exactly 16 lowercase hex digits.
            hash = (hash ^ b) * 1099511628211UL;
        }

        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    Dictionary<string, string> BuildStrings(string lang)
    {
        // The cache is reused only for the same language. Switching between "fa" and "en" rebuilds
        // the table every time.
        if (_strings is { } cached && string.Equals(cached.Language, lang, StringComparison.Ordinal)) return cached.Strings;
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var fa = string.Equals(lang, "fa", StringComparison.Ordinal);
        foreach (var entry in VideoPlayerStrings.Player)
        {
            // The lookup uses entry.Key with the Persian text as default. The output is stored
            // under entry.Name.
            var translated = translator.Get(entry.Key, entry.Fa);
            var selected = fa ? entry.Fa : entry.En;
            var other = fa ? entry.En : entry.Fa;
            // A string is kept only if the translator returned something other than both built-in
            // texts. The table therefore holds just site-customised wording. An untranslated key
            // returning the Fa default is skipped even for "en".
            if (!string.Equals(translated, selected, StringComparison.Ordinal) &&
                !string.Equals(translated, other, StringComparison.Ordinal)) result[entry.Name] = translated;
        }

        _strings = (lang, result);
        return result;
    }

    static VideoPlayerOptions BuildOptions(VideoPlayerRequest request, VideoPlayerSettings settings, string watermarkText)
    {
        // Overrides are read without a null check, so every request must carry an overrides
        // object.
        var overrides = request.Overrides;
        return new VideoPlayerOptions
        {
            Theme = overrides.Theme is "auto" or "dark" or "light" ? overrides.Theme : settings.PlayerTheme,
            Accent = Color(overrides.Accent) ?? settings.AccentColor,
            Radius = overrides.Radius is { } radius ? Math.Clamp(radius, 0, 48) : settings.PlayerCornerRadius,
            AspectRatio = string.IsNullOrWhiteSpace(request.AspectRatio) ? settings.DefaultAspectRatio : request.AspectRatio,
            Autoplay = overrides.Autoplay ?? settings.Autoplay,
            Muted = overrides.Muted ?? settings.StartMuted,
            Loop = overrides.Loop ?? settings.Loop,
            Preload = overrides.Preload is "none" or "metadata" or "auto" ? overrides.Preload : settings.Preload,
            Rates = ParseRates(settings.PlaybackRates),
            SeekStep = settings.SeekStepSeconds,
            Keyboard = overrides.Keyboard ?? settings.EnableKeyboardShortcuts,
            Gestures = overrides.Gestures ?? settings.EnableTouchGestures,
            Pip = overrides.Pip ?? settings.EnablePictureInPicture,
            Download = settings.ShowDownloadButton && overrides.Download != false,
            ContextMenu = overrides.ContextMenu is "player" or "blocked" or "native" ? overrides.ContextMenu :
                settings.DisableContextMenu ? (settings.PlayerContextMenu ? "player" : "blocked") : "native",
            Ambient = settings.AmbientLight,
            Brand = BuildBrand(settings, overrides.Brand),
            TitleOverlay = overrides.TitleOverlay ?? settings.ShowTitleOverlay,
            Remember = settings.RememberPlaybackPosition,
            ResumeThreshold = settings.ResumeThresholdSeconds,
            StartAt = overrides.StartAt is > 0 ? Math.Clamp(overrides.StartAt.Value, 0, 86_400) : null,
            Watermark = BuildWatermark(settings, watermarkText),
            Live = new VideoPlayerLiveOptions
            {
                EdgeTolerance = settings.LiveEdgeToleranceSeconds,
                ReconnectMax = settings.LiveReconnectMaxAttempts,
                LowLatency = settings.LowLatencyLive,
                Dvr = settings.AllowLiveDvr
            },
            Chrome = BuildChrome(overrides.Chrome, settings)
        };
    }

    /// <summary>
    /// Each control uses its override when one is given, otherwise the matching Show* setting.
    /// </summary>
    static VideoPlayerChrome BuildChrome(VideoPlayerChromeOverrides overrides, VideoPlayerSettings settings) => new()
    {
        Controls = overrides.Controls ?? settings.ShowControlBar,
        Play = overrides.Play ?? settings.ShowPlayButton,
        BigPlay = overrides.BigPlay ?? settings.ShowBigPlayButton,
        Timeline = overrides.Timeline ?? settings.ShowTimeline,
        Seek = overrides.Seek ?? settings.ShowSeekButtons,
        Time = overrides.Time ?? settings.ShowTimeDisplay,
        Volume = overrides.Volume ?? settings.ShowVolumeControl,
        Captions = overrides.Captions ?? settings.ShowCaptionsButton,
        Settings = overrides.Settings ?? settings.ShowSettingsButton,
        Speed = overrides.Speed ?? settings.ShowSpeedMenu,
        Quality = overrides.Quality ?? settings.ShowQualityMenu,
        Fit = overrides.Fit ?? settings.ShowFitMenu,
        Ambient = overrides.Ambient ?? settings.ShowAmbientToggle,
        Stats = overrides.Stats ?? settings.ShowStatsPanel,
        Shortcuts = overrides.Shortcuts ?? settings.ShowShortcutsHelp,
        Fullscreen = overrides.Fullscreen ?? settings.ShowFullscreenButton,
        LiveBadge = overrides.LiveBadge ?? settings.ShowLiveBadge
    };

    // فقط هگز سه یا شش رقمی راه داره، مقدار دلخواه رو به آرایش CSS کثیف نمیکنه
    static string? Color(string? value)
    {
        var text = value?.Trim();
        // && binds tighter than ||, so only "#" plus 3 or 6 characters gets through, for example
        // "#fff" or "#1a2b3c". The original case is kept.
        if (string.IsNullOrEmpty(text) || text[0] != '#' || text.Length != 4 && text.Length != 7) return null;
        return text[1..].All(Uri.IsHexDigit) ? text : null;
    }

    static VideoPlayerBrand BuildBrand(VideoPlayerSettings settings, bool? show) => new()
    {
        Show = (show ?? settings.ShowBrandBadge) && !string.IsNullOrWhiteSpace(settings.BrandUrl),
        Name = string.IsNullOrWhiteSpace(settings.BrandName) ? null : settings.BrandName.Trim(),
        Url = string.IsNullOrWhiteSpace(settings.BrandUrl) ? null : settings.BrandUrl.Trim(),
        LogoUrl = string.IsNullOrWhiteSpace(settings.BrandLogoUrl) ? null : settings.BrandLogoUrl.Trim(),
        Position = settings.BrandPosition
    };

    static VideoPlayerWatermark? BuildWatermark(VideoPlayerSettings settings, string text)
    {
        var image = string.IsNullOrWhiteSpace(settings.WatermarkImageUrl) ? null : settings.WatermarkImageUrl.Trim();
        // Returns null when watermarking is off or when there is neither expanded text nor an
        // image.
        if (!settings.EnableWatermark || text.Length == 0 && image is null) return null;
        return new VideoPlayerWatermark
        {
            Text = text,
            ImageUrl = image,
            Position = settings.WatermarkPosition,
            Opacity = settings.WatermarkOpacity,
            ScalePercent = settings.WatermarkScalePercent,
            MarginPercent = settings.WatermarkMarginPercent,
            Rotation = settings.WatermarkRotation,
            MoveIntervalSeconds = settings.WatermarkMoveIntervalSeconds,
            FontSize = settings.WatermarkFontSize,
            Color = settings.WatermarkColor
        };
    }

    async Task<string> ExpandWatermarkAsync(VideoPlayerSettings settings, CancellationToken cancellationToken)
    {
        var template = settings.WatermarkText;
        // Returning an empty string here makes BuildWatermark depend on the image URL alone.
        if (!settings.EnableWatermark || string.IsNullOrWhiteSpace(template)) return string.Empty;
        var p = new PersianCalendar();
        // The date is the server's local time in the Persian calendar, written year/MM/dd with
        // zero padding. The time is 24-hour HH:mm.
        var now = DateTime.Now;
        var date = string.Create(CultureInfo.InvariantCulture,
            $"{p.GetYear(now)}/{p.GetMonth(now):00}/{p.GetDayOfMonth(now):00}");
        var time = now.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Placeholders are case-sensitive. A guest gets the fallback name, and a missing user id,
        // site name or client address becomes empty.
        var result = template
            .Replace("{user}", currentUser.UserName ?? "مهمان", StringComparison.Ordinal)
            .Replace("{userid}", currentUser.UserId?.ToString() ?? string.Empty, StringComparison.Ordinal)
            .Replace("{site}", siteContext.Name ?? string.Empty, StringComparison.Ordinal)
            .Replace("{date}", date, StringComparison.Ordinal)
            .Replace("{time}", time, StringComparison.Ordinal)
            .Replace("{ip}", ClientAddress(), StringComparison.Ordinal);
        var hasEmail = result.Contains("{email}", StringComparison.Ordinal);
        var hasMobile = result.Contains("{mobile}", StringComparison.Ordinal);
        // The user directory is queried only when {email} or {mobile} is still present, which
        // avoids a lookup for most templates.
        if (!hasEmail && !hasMobile) return result;
        var userId = currentUser.UserId;
        // IUserDirectory is optional. If it is not registered, or the user is anonymous or not
        // found, both placeholders are replaced with empty text.
        var entry = userId is { } id && services.GetService<IUserDirectory>() is { } directory
            ? await directory.FindAsync(id, cancellationToken).ConfigureAwait(false)
            : null;
        return result
            .Replace("{email}", entry?.Email ?? string.Empty, StringComparison.Ordinal)
            .Replace("{mobile}", entry?.Mobile ?? string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Outside an HTTP request, or without a known remote address, this is empty.
    /// </summary>
    string ClientAddress() => httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;

    static IReadOnlyList<double> ParseRates(string? configured)
    {
        // Entries are comma-separated and parsed with invariant culture, so "1.25" needs a dot.
        if (string.IsNullOrWhiteSpace(configured)) return DefaultRates;
        // Take "2, 1, abc, 1, 0, 5" as an example. "abc" becomes NaN and fails the range test, 0
        // and 5 fall outside (0, 4], and the duplicate 1 is dropped, leaving [1, 2].
        var parsed = configured
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN)
            .Where(value => value > 0 && value <= 4)
            .Distinct()
            .OrderBy(value => value)
            .ToArray();
        return parsed.Length > 0 ? parsed : DefaultRates;
    }
}
