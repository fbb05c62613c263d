/*
 * Runs a self-test of the ffmpeg toolchain and returns a report of five checks, always in this
 * order: binary, ffprobe, encoders, encode and speed. The cached toolchain description is
 * invalidated and then re-read. If ffmpeg is unavailable, or has no path, the other four checks
 * are marked Skipped and the report is not ready. Otherwise the test runs ffprobe, checks the
 * encoder list, encodes a two-second clip in a temporary folder, and verifies that clip with
 * ffprobe. It finally rates the total time taken. The host counts as ready only when no check
 * failed. Warn and Skipped results do not block readiness.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Media;

namespace Zenvavel.Framework.Infrastructure.Media;

/// <summary>
/// The module's self-test: is ffmpeg there, does it do the work, and how is the server
/// coping?
///
/// A binary that is present but cannot read or write anything is reported as such, rather
/// than being counted as available.
///
/// <para>Log messages are plain ASCII.</para>
/// </summary>
internal sealed class MediaToolchainDiagnostics : IMediaToolchainDiagnostics
{
    /// <summary>
    /// A missing required encoder fails the encoders check. Optional encoders are only listed in
    /// the message and never change the status.
    /// </summary>
    private static readonly string[] RequiredEncoders = ["libx264", "aac"];
    private static readonly string[] OptionalEncoders = ["libx265", "libsvtav1", "libvpx-vp9"];

    /// <summary>
    /// Both timeouts are fixed here. The encode allows 90 seconds for a clip that lasts 2 seconds.
    /// </summary>
    private static readonly TimeSpan EncodeTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    private readonly IMediaToolchain _toolchain;
    private readonly ILogger<MediaToolchainDiagnostics> _logger;

    public MediaToolchainDiagnostics(IMediaToolchain toolchain, ILogger<MediaToolchainDiagnostics> logger)
    {
        _toolchain = toolchain;
        _logger = logger;
    }

    public async Task<MediaToolchainReport> RunAsync(CancellationToken cancellationToken = default)
    {
        // The timestamp is taken before detection, so the elapsed time covers detection, probing,
        // encoding and verification.
        long started = Stopwatch.GetTimestamp();
        var checks = new List<MediaToolchainCheck>(5);

        _toolchain.Invalidate();
        MediaToolchainInfo info = await _toolchain.DescribeAsync(cancellationToken).ConfigureAwait(false);
        checks.Add(DescribeBinary(info));

        // If IsAvailable is true but FfmpegPath is null, the binary check can still pass while
        // every later check is skipped and ready is false.
        if (!info.IsAvailable || info.FfmpegPath is null)
        {
            checks.Add(Skipped("ffprobe", "بررسی ffprobe"));
            checks.Add(Skipped("encoders", "کدک‌های لازم"));
            checks.Add(Skipped("encode", "رمزگذاری آزمایشی"));
            checks.Add(Skipped("speed", "سرعت و ظرفیت سرور"));
            return new MediaToolchainReport(false, checks, Stopwatch.GetElapsedTime(started));
        }

        checks.Add(await DescribeProbeAsync(info, cancellationToken).ConfigureAwait(false));
        checks.Add(DescribeEncoders(info));

        MediaToolchainCheck encode = await RunEncodeAsync(info, cancellationToken).ConfigureAwait(false);
        checks.Add(encode);

        TimeSpan elapsed = Stopwatch.GetElapsedTime(started);
        // The capacity check comes last, because it needs both the total elapsed time and the
        // outcome of the encode.
        checks.Add(DescribeCapacity(elapsed, encode.Status));

        // "ready" means we could actually process a video — not that a binary exists.
        bool ready = !checks.Exists(check => check.Status == MediaToolchainCheckStatus.Fail);

        return new MediaToolchainReport(ready, checks, elapsed);
    }

    private static MediaToolchainCheck DescribeBinary(MediaToolchainInfo info)
    {
        if (!info.IsAvailable)
        {
            // When the toolchain gives no reason of its own, a generic "not available" message is
            // used.
            return new MediaToolchainCheck(
                "binary",
                "شناسایی ffmpeg",
                MediaToolchainCheckStatus.Fail,
                info.Unavailable ?? "ابزار پردازش ویدیو در دسترس نیست.");
        }

        return new MediaToolchainCheck(
            "binary",
            "شناسایی ffmpeg",
            MediaToolchainCheckStatus.Pass,
            "پیدا شد و اجرا شد: " + info.Version,
            info.FfmpegPath);
    }

    private async Task<MediaToolchainCheck> DescribeProbeAsync(MediaToolchainInfo info, CancellationToken cancellationToken)
    {
        string? probe = info.FfprobePath;
        // An empty path is treated the same as a null one.
        if (probe is null || probe.Length == 0)
        {
            return new MediaToolchainCheck(
                "ffprobe",
                "بررسی ffprobe",
                MediaToolchainCheckStatus.Fail,
                "ffprobe کنار ffmpeg پیدا نشد. مشخصات ویدیو بدون آن خوانده نمی‌شود.");
        }

        MediaProcessResult result = await MediaProcessRunner.RunAsync(
            probe,
            new[] { "-hide_banner", "-version" },
            ProbeTimeout,
            _logger,
            cancellationToken).ConfigureAwait(false);

        // The exit status alone is not enough. The output must also contain "ffprobe version", so
        // a different program at that path that exits cleanly still fails. Only the last 6 lines
        // of output are kept as detail.
        if (!result.Succeeded || !result.Output.Contains("ffprobe version", StringComparison.OrdinalIgnoreCase))
        {
            return new MediaToolchainCheck(
                "ffprobe",
                "بررسی ffprobe",
                MediaToolchainCheckStatus.Fail,
                result.TimedOut
                    ? "ffprobe در مهلت تعیین‌شده جواب نداد."
                    : "ffprobe پیدا شد ولی درست اجرا نشد.",
                MediaProcessRunner.Tail(result.Output, 6));
        }

        // The first non-blank line of the version banner becomes the message. If the output is
        // blank, a plain "it ran" text is used.
        return new MediaToolchainCheck(
            "ffprobe",
            "بررسی ffprobe",
            MediaToolchainCheckStatus.Pass,
            FirstLine(result.Output) ?? "اجرا شد.",
            probe);
    }

    private static MediaToolchainCheck DescribeEncoders(MediaToolchainInfo info)
    {
        // For example, if only libx264 is reported, missing is ["aac"] and the check fails. Each
        // supported optional encoder ends up in extra.
        string[] missing = Array.FindAll(RequiredEncoders, encoder => !info.Supports(encoder));
        string[] extra = Array.FindAll(OptionalEncoders, info.Supports);

        if (missing.Length > 0)
        {
            // The detail is null when the toolchain reported no encoders at all. Otherwise it
            // gives the count.
            return new MediaToolchainCheck(
                "encoders",
                "کدک‌های لازم",
                MediaToolchainCheckStatus.Fail,
                "این نسخه از ffmpeg «" + string.Join("» و «", missing) + "» را ندارد. نسخه‌ای که H.264 و AAC داشته باشد لازم است، وگرنه خروجی در مرورگر پخش نمی‌شود.",
                info.Encoders.Count == 0 ? null : $"{info.Encoders.Count} encoder گزارش شد.");
        }

        string optional = extra.Length == 0
            ? "کدک‌های تازه‌تر (H.265، AV1) روی این نسخه نیستند — برای پخش وب لازم نیستند."
            : "به‌علاوهٔ: " + string.Join("، ", extra);

        return new MediaToolchainCheck(
            "encoders",
            "کدک‌های لازم",
            MediaToolchainCheckStatus.Pass,
            "libx264 و aac هر دو هستند. " + optional,
            $"{info.Encoders.Count} encoder در این نسخه");
    }

    /// <summary>
    /// A real encode, through <see cref="MediaProcessRunner"/> itself — the test may not drive
    /// a different code path than the one it is here to vouch for.
    /// </summary>
    private async Task<MediaToolchainCheck> RunEncodeAsync(MediaToolchainInfo info, CancellationToken cancellationToken)
    {
        // The "n" format gives 32 hex digits with no hyphens. The first 12 make the folder name
        // unique for each run.
        string workspace = Path.Combine(Path.GetTempPath(), "zenvavel-toolchain-" + Guid.NewGuid().ToString("n")[..12]);

        try
        {
            Directory.CreateDirectory(workspace);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _logger.LogWarning(exception, "The media toolchain self-test could not create {Workspace}.", workspace);
            // Only these three exception types become a Fail result. Any other exception from
            // CreateDirectory propagates to the caller.
            return new MediaToolchainCheck(
                "encode",
                "رمزگذاری آزمایشی",
                MediaToolchainCheckStatus.Fail,
                "پوشهٔ موقت سرور قابل نوشتن نیست، پس پردازش ویدیو ممکن نیست.",
                workspace);
        }

        // The finally block removes the workspace on every path, including failures and
        // cancellation.
        try
        {
            string output = Path.Combine(workspace, "selftest.mp4");

            // testsrc + sine are generated, so the test depends on nothing on the host and
            // works on a machine with no camera and no audio input.
            var arguments = new[]
            {
                "-hide_banner", "-nostdin", "-y",
                "-f", "lavfi", "-i", "testsrc=size=320x240:rate=15:duration=2",
                "-f", "lavfi", "-i", "sine=frequency=440:duration=2",
                "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p",
                "-c:a", "aac", "-b:a", "64k",
                "-t", "2",
                "-movflags", "+faststart",
                output,
            };

            // The null-forgiving operator holds because RunAsync returned early when FfmpegPath
            // was null.
            MediaProcessResult result = await MediaProcessRunner.RunAsync(
                info.FfmpegPath!,
                arguments,
                EncodeTimeout,
                _logger,
                cancellationToken).ConfigureAwait(false);

            if (!result.Succeeded)
            {
                // A timeout is reported as the host being underpowered. Any other failure means
                // ffmpeg ran but did not finish. The last 12 lines of output are kept as detail.
                return new MediaToolchainCheck(
                    "encode",
                    "رمزگذاری آزمایشی",
                    MediaToolchainCheckStatus.Fail,
                    result.TimedOut
                        ? $"رمزگذاری دو ثانیه ویدیو در {EncodeTimeout.TotalSeconds:F0} ثانیه تمام نشد. " +
                          "این هاست برای پردازش ویدیو به‌قدر کافی توان ندارد."
                        : "ffmpeg اجرا شد ولی رمزگذاری را کامل نکرد.",
                    MediaProcessRunner.Tail(result.Output, 12));
            }

            var file = new FileInfo(output);
            // A clean exit with a zero-byte file is still a failure.
            if (file.Length == 0)
            {
                return new MediaToolchainCheck(
                    "encode",
                    "رمزگذاری آزمایشی",
                    MediaToolchainCheckStatus.Fail,
                    "ffmpeg بدون خطا تمام شد ولی فایل خروجی خالی است.",
                    MediaProcessRunner.Tail(result.Output, 12));
            }

            // The encode check's final status comes from verification, which also receives the
            // byte size for its message.
            return await VerifyOutputAsync(info, output, file.Length, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            TryDelete(workspace);
        }
    }

    private async Task<MediaToolchainCheck> VerifyOutputAsync(MediaToolchainInfo info, string output, long size, CancellationToken cancellationToken)
    {
        // The status is Warn rather than Fail here. The ffprobe check has already failed for the
        // same cause, and that is what makes ready false.
        string? probe = info.FfprobePath;
        if (probe is null || probe.Length == 0)
        {
            // Probing needs ffprobe, so a missing ffprobe is reported once, clearly, by its own
            // check above — here it is a caveat, not a second failure for the same fault.
            return new MediaToolchainCheck(
                "encode",
                "رمزگذاری آزمایشی",
                MediaToolchainCheckStatus.Warn,
                $"فایل mp4 ساخته شد ({size / 1024} کیلوبایت) ولی بدون ffprobe نمی‌شود تأیید کرد سالم است.",
                output);
        }

        // With nokey and no wrappers, ffprobe prints one codec name per line, for example "h264"
        // and then "aac".
        MediaProcessResult result = await MediaProcessRunner.RunAsync(
            probe,
            new[] { "-hide_banner", "-v", "error", "-show_entries", "stream=codec_name", "-of", "default=noprint_wrappers=1:nokey=1", output },
            ProbeTimeout,
            _logger,
            cancellationToken).ConfigureAwait(false);

        // TrimEntries removes a trailing carriage return from each line, so output with CRLF
        // endings still compares equal.
        string[] streams = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool hasVideo = Array.Exists(streams, codec => codec.Equals("h264", StringComparison.OrdinalIgnoreCase));
        bool hasAudio = Array.Exists(streams, codec => codec.Equals("aac", StringComparison.OrdinalIgnoreCase));

        // A successful run, an h264 stream and an aac stream are all required. Missing any one of
        // them fails the check.
        if (!result.Succeeded || !hasVideo || !hasAudio)
        {
            return new MediaToolchainCheck(
                "encode",
                "رمزگذاری آزمایشی",
                MediaToolchainCheckStatus.Fail,
                "فایل ساخته شد ولی ffprobe آن را یک mp4 سالم با تصویر H.264 و صدای AAC نشناخت.",
                MediaProcessRunner.Tail(result.Output, 8));
        }

        // The size uses integer division, so 52,000 bytes shows as 50 kilobytes.
        return new MediaToolchainCheck(
            "encode",
            "رمزگذاری آزمایشی",
            MediaToolchainCheckStatus.Pass,
            $"دو ثانیه ویدیو با H.264 و AAC ساخته و بازخوانی شد ({size / 1024} کیلوبایت). " +
            "این سرور می‌تواند ویدیوی قابل پخش تولید کند.",
            "جریان‌ها: " + string.Join("، ", streams));
    }

    private static MediaToolchainCheck DescribeCapacity(TimeSpan elapsed, MediaToolchainCheckStatus encodeStatus)
    {
        int cores = Environment.ProcessorCount;
        // Invariant culture keeps the decimal point as a dot, whatever the server locale. For
        // example, 7.26 seconds formats as "7.3".
        string seconds = elapsed.TotalSeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);

        // A wall-clock number only means something next to the clip it encoded, so this does
        // not pretend to measure capacity: it reports the test's duration and core count, and
        // only flags a host as slow when the whole test took more than 20 seconds.
        if (encodeStatus == MediaToolchainCheckStatus.Fail)
        {
            return Skipped("speed", "سرعت و ظرفیت سرور");
        }

        // The comparison is strict. A total of 20.0 seconds passes, and 21.4 seconds produces a
        // Warn.
        bool slow = elapsed.TotalSeconds > 20;

        return new MediaToolchainCheck(
            "speed",
            "سرعت و ظرفیت سرور",
            slow ? MediaToolchainCheckStatus.Warn : MediaToolchainCheckStatus.Pass,
            slow
                ? $"کل آزمون {seconds} ثانیه طول کشید روی {cores} هسته. این هاست کند است؛ " +
                  "ویدیوی بلند ساعت‌ها در صف می‌ماند و ممکن است هاست وسط کار قطعش کند."
                : $"کل آزمون {seconds} ثانیه طول کشید روی {cores} هسته.",
            $"ProcessorCount = {cores}");
    }

    /// <summary>
    /// Every skipped check uses the same message, saying the earlier step gave no result.
    /// </summary>
    private static MediaToolchainCheck Skipped(string id, string title) =>
        new(id, title, MediaToolchainCheckStatus.Skipped, "انجام نشد، چون مرحلهٔ پیش از آن نتیجه نداد.");

    /// <summary>
    /// The text is cut at the first carriage return or line feed, then trimmed. An empty or
    /// whitespace-only first line returns null, which lets the caller use its fallback text.
    /// </summary>
    private static string? FirstLine(string output)
    {
        ReadOnlySpan<char> span = output.AsSpan();
        int newline = span.IndexOfAny('\r', '\n');
        string first = span[..(newline < 0 ? span.Length : newline)].Trim().ToString();
        return first.Length == 0 ? null : first;
    }

    /// <summary>
    /// This runs inside finally, so only IO and access errors are swallowed and logged at Debug
    /// level. Any other exception would escape from RunEncodeAsync.
    /// </summary>
    private void TryDelete(string workspace)
    {
        try
        {
            if (Directory.Exists(workspace))
            {
                Directory.Delete(workspace, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "The media toolchain self-test left {Workspace} behind.", workspace);
        }
    }
}
