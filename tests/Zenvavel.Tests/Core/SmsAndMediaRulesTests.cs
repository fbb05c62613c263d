/*
 * Exercises the SMS and media helpers. Iranian mobile numbers are read into one international and
 * one national form, and lists and recipient files are parsed. Template parameters are formatted
 * and ordered, and gateway errors and priority queues are classified. A video player format is
 * chosen from a URL, and configured ffmpeg and ffprobe paths are checked. Each test calls static
 * helpers with literal data and compares the results.
 */
using System.Globalization;
using Zenvavel.Framework.Core.Media;
using Zenvavel.Framework.Core.Media.Player;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Tests.Core;

public sealed class SmsAndMediaRulesTests
{
    /// <summary>
    /// Local, bare, country-coded, plus- or 00-prefixed, punctuated and Persian-digit forms all
    /// normalize to the same pair.
    /// </summary>
    [Theory]
    [InlineData("09121234567")]
    [InlineData("9121234567")]
    [InlineData("989121234567")]
    [InlineData("+98 912 123 4567")]
    [InlineData("0098-912-123-4567")]
    [InlineData("۰۹۱۲۱۲۳۴۵۶۷")]
    public void Iranian_mobiles_read_to_one_international_and_national_shape(string input)
    {
        Assert.True(SmsPhoneNumbers.TryNormalize(input, out var number));
        Assert.Equal("+989121234567", number.International);
        Assert.Equal("09121234567", number.National);
    }

    /// <summary>
    /// Landlines, a number one digit short and text with letters are refused, and Normalize returns
    /// null wherever TryNormalize fails.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("0212345678")]
    [InlineData("0912123456")]
    [InlineData("+98 21 1234 5678")]
    [InlineData("0912abc4567")]
    public void Non_mobiles_and_garbage_are_refused(string? input)
    {
        Assert.False(SmsPhoneNumbers.TryNormalize(input, out _));
        Assert.Null(SmsPhoneNumbers.Normalize(input));
    }

    [Fact]
    public void Lists_keep_the_first_copy_skip_blanks_and_report_what_does_not_read()
    {
        // Newlines, commas and semicolons separate entries. The second entry equals the first once
        // normalized and is dropped, blank entries are skipped, and unreadable text is returned in
        // rejected.
        var numbers = SmsPhoneNumbers.ParseList("09121234567\n+989121234567, 09351234567;\n\nabc", out var rejected);

        Assert.Equal(["+989121234567", "+989351234567"], numbers.Select(number => number.International));
        Assert.Equal(["abc"], rejected);
        // A number from another country is still accepted, and its National form keeps the
        // international shape.
        Assert.Equal("+447700900123", SmsPhoneNumbers.ParseList("+44 7700 900123", out _)[0].National);
        // Mask keeps the first four and the last three characters and stars everything between
        // them.
        Assert.Equal("+989******567", SmsPhoneNumbers.Mask("+989121234567"));
    }

    [Fact]
    public void A_recipient_file_whose_number_column_is_headed_in_two_words_sends_to_that_column()
    {
        // The column headed Mobile Number becomes the recipient, and the remaining Name column
        // becomes a named parameter.
        var read = SmsRecipientFileReader.Read(new MemoryStream("Name,Mobile Number\nAli,09121234567\n"u8.ToArray()), "list.csv");

        Assert.True(read.IsSuccess);
        var row = Assert.Single(read.Value.Rows);
        Assert.Equal("09121234567", row.Recipient);
        Assert.Equal([new SmsParameterValue("Name", "Ali")], row.Parameters);
    }

    [Fact]
    public void Parameters_format_invariantly_and_follow_the_template_order()
    {
        // fr-FR uses a comma as its decimal separator, so a dot in the output shows formatting is
        // invariant. Restoring the culture in finally keeps the change from leaking into other
        // tests.
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            Assert.Equal("12.5", SmsParameters.Format(12.5m));
            Assert.Equal(string.Empty, SmsParameters.Format(null));
            Assert.Equal("2026-01-02 03:04", SmsParameters.Format(new DateTimeOffset(2026, 1, 2, 3, 4, 0, TimeSpan.Zero)));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }

        // Values whose names match template parameters, ignoring case, come first in template
        // order and take the template's name (CODE becomes code). Values with no match follow
        // after them.
        var values = SmsParameters.From(new { extra = "x", Minutes = 2, CODE = "48213" });
        var descriptor = new SmsTemplateDescriptor
        {
            Code = "auth.otp",
            Title = "otp",
            Category = "auth",
            Source = "Platform",
            Parameters = [new SmsTemplateParameter("code", "code"), new SmsTemplateParameter("minutes", "minutes")]
        };

        Assert.Equal(
            [new SmsParameterValue("code", "48213"), new SmsParameterValue("minutes", "2"), new SmsParameterValue("extra", "x")],
            SmsParameters.Order(values, descriptor));
    }

    [Fact]
    public void Only_an_unreachable_gateway_is_worth_retrying()
    {
        // Only the unreachable-provider code counts as retryable. Critical maps to the critical
        // queue and Bulk to the low queue.
        Assert.True(SmsErrors.IsRetryable(SmsErrors.ProviderUnreachable("timeout").Code));
        Assert.False(SmsErrors.IsRetryable(SmsErrors.ProviderRejected("no").Code));
        Assert.False(SmsErrors.IsRetryable(SmsErrors.TemplateNotMapped("auth.otp").Code));
        Assert.Equal("critical", SmsPriorities.ToQueue(SmsPriority.Critical));
        Assert.Equal("low", SmsPriorities.ToQueue(SmsPriority.Bulk));
    }

    /// <summary>
    /// Only the extension of the last path segment counts, and case is ignored. The query and
    /// fragment are ignored, and a dotted folder name does not count. No match, or a null URL,
    /// falls back to mp4.
    /// </summary>
    [Theory]
    [InlineData("https://cdn.example/live/index.m3u8?token=a.mp4", "hls")]
    [InlineData("https://cdn.example/v/manifest.mpd", "dash")]
    [InlineData("https://cdn.example/v.clip/movie.WEBM#t=10", "webm")]
    [InlineData("https://cdn.example/v.mpd/stream", "mp4")]
    [InlineData(null, "mp4")]
    public void Player_format_comes_from_the_url_extension(string? url, string format)
    {
        Assert.Equal(format, VideoPlayerFormats.FromUrl(url));
    }

    [Fact]
    public void Toolchain_paths_must_be_absolute_name_the_binary_and_stay_under_allowed_roots()
    {
        var root = Path.Combine(Path.GetTempPath(), "tools");
        var ffmpeg = Path.Combine(root, "bin", "ffmpeg");

        // A blank setting is accepted as null, and surrounding quotes are stripped. A relative
        // path, a path to the other binary or a file not named for the binary fails.
        Assert.True(MediaToolchainPath.TryNormalize("  ", MediaToolchainBinary.Ffmpeg, out var blank, out _));
        Assert.Null(blank);
        Assert.True(MediaToolchainPath.TryNormalize($"\"{ffmpeg}\"", MediaToolchainBinary.Ffmpeg, out var normalized, out _));
        Assert.Equal(ffmpeg, normalized);
        Assert.False(MediaToolchainPath.TryNormalize("bin/ffmpeg", MediaToolchainBinary.Ffmpeg, out _, out var error));
        Assert.NotNull(error);
        Assert.False(MediaToolchainPath.TryNormalize(ffmpeg, MediaToolchainBinary.Ffprobe, out _, out _));
        Assert.False(MediaToolchainPath.TryNormalize(Path.Combine(root, "sh"), MediaToolchainBinary.Ffmpeg, out _, out _));

        // Roots are compared by whole path segments, so a sibling sharing the root's prefix does
        // not count. A ".." that leaves the root fails, and an empty root list allows any path.
        Assert.True(MediaToolchainPath.IsUnderAllowedRoot(ffmpeg, [root]));
        Assert.False(MediaToolchainPath.IsUnderAllowedRoot(ffmpeg, [root + "-other"]));
        Assert.False(MediaToolchainPath.IsUnderAllowedRoot(Path.Combine(root, "..", "ffmpeg"), [root]));
        Assert.True(MediaToolchainPath.IsUnderAllowedRoot(ffmpeg, []));
    }
}
