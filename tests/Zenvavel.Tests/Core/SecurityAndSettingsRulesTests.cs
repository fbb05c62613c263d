/*
 * Covers the security and settings helpers: the shape of registration source keys, IP allow-list
 * matching and normalization, TOTP validation with replay refusal, secret enrollment, SMS quiet
 * hours, and the settings schema built from a class's attributes. The nested SampleSettings class
 * supplies the schema test with one property per field kind.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Tests.Core;

public sealed class SecurityAndSettingsRulesTests
{
    /// <summary>
    /// Keys are lower-case tokens that may contain digits, dots, dashes and underscores. Upper
    /// case, spaces, empty, null and the 33-character key are refused.
    /// </summary>
    [Theory]
    [InlineData("local", true)]
    [InlineData("my-idp.v2_x", true)]
    [InlineData("Google", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    [InlineData("has space", false)]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456", false)]
    public void Registration_source_keys_are_short_lowercase_tokens(string? key, bool valid)
    {
        Assert.Equal(valid, RegistrationSources.IsValidKey(key));
    }

    /// <summary>
    /// An IPv4-mapped IPv6 address matches its IPv4 entry, and CIDR ranges match by prefix.
    /// Unreadable entries and an IPv4 prefix over 32 match nothing.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.5", "10.0.0.0/24", true)]
    [InlineData("10.0.1.5", "10.0.0.0/24", false)]
    [InlineData("::ffff:192.168.1.9", "192.168.1.9", true)]
    [InlineData("2001:db8::1", "2001:db8::/32", true)]
    [InlineData("10.0.0.5", "not-an-ip", false)]
    [InlineData("10.0.0.5", "10.0.0.0/33", false)]
    public void Allow_list_matches_addresses_and_ranges(string address, string entry, bool expected)
    {
        Assert.Equal(expected, IpAddressMatcher.Matches(IPAddress.Parse(address), [entry]));
    }

    [Fact]
    public void Allow_list_entries_normalize_to_network_form_and_null_address_never_matches()
    {
        Assert.Equal("10.0.0.0/24", IpAddressMatcher.Normalize(" 10.0.0.77/24 "));
        Assert.Equal("10.0.0.7", IpAddressMatcher.Normalize("10.0.0.7"));
        Assert.Null(IpAddressMatcher.Normalize("10.0.0.7/x"));
        Assert.False(IpAddressMatcher.Matches(null, ["0.0.0.0/0"]));
    }

    [Fact]
    public void Totp_accepts_the_rfc_code_once_and_refuses_replay_and_other_codes()
    {
        // RFC 6238 SHA-1 vector: secret "12345678901234567890", T = 59 s -> 94287082 (6 digits: 287082).
        string secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";
        var at = DateTimeOffset.FromUnixTimeSeconds(59);

        // Spaces in the code are ignored. At 59 s with 30-second steps the matched step is 1, and
        // passing that step back as the last one used makes the same code fail.
        Assert.True(Totp.TryValidate(secret, "287 082", 0, at, out long step));
        Assert.Equal(1, step);
        Assert.False(Totp.TryValidate(secret, "287082", step, at, out _));
        Assert.False(Totp.TryValidate(secret, "287083", 0, at, out _));
        // A secret that is not base32 makes validation fail rather than throw.
        Assert.False(Totp.TryValidate("not base32!", "287082", 0, at, out _));
    }

    [Fact]
    public void New_totp_secrets_round_trip_through_the_enrollment_uri()
    {
        string secret = Totp.CreateSecret();
        string uri = Totp.BuildEnrollmentUri("My Site", "ali@example.com", secret);

        // The URI label is the percent-encoded issuer and account joined by a colon, and the
        // secret follows unchanged.
        Assert.Equal(32, secret.Length);
        Assert.StartsWith("otpauth://totp/My%20Site:ali%40example.com?secret=" + secret, uri);
    }

    /// <summary>
    /// When start is after end, the quiet window wraps past midnight: 22 to 8 covers 23:30 and
    /// 07:30 but not 08:30, so the end hour is excluded. When start is before end, the window is a
    /// same-day range.
    /// </summary>
    [Theory]
    [InlineData(22, 8, 23, true)]
    [InlineData(22, 8, 7, true)]
    [InlineData(22, 8, 8, false)]
    [InlineData(1, 5, 3, true)]
    [InlineData(1, 5, 12, false)]
    public void Sms_quiet_hours_span_midnight(int start, int end, int hour, bool quiet)
    {
        var settings = new SmsSettings { QuietHoursEnabled = true, QuietHoursStart = start, QuietHoursEnd = end };
        Assert.Equal(quiet, settings.IsQuietAt(new TimeOnly(hour, 30)));
    }

    [Fact]
    public void Settings_schema_kinds_follow_attributes_and_types_and_revision_tracks_shape()
    {
        // Fields come out in Order with lower-case names. The enum becomes a choice whose options
        // are its member names, the string becomes text and the ranged int becomes number.
        SettingsSchema schema = SettingsSchema.For(typeof(SampleSettings));

        Assert.Equal(["name", "secret", "stamp", "count", "day"], schema.Fields.Select(field => field.Name));
        Assert.Equal("choice", schema.Fields[4].Kind);
        Assert.Contains(schema.Fields[4].Options!, option => option.Value == "Friday");
        Assert.Equal("text", schema.Fields[0].Kind);
        Assert.Equal("number", schema.Fields[3].Kind);
        // A sensitive field exposes no default, and two classes with different shapes get
        // different revisions.
        Assert.True(schema.Fields[1].Sensitive);
        Assert.Null(schema.Fields[1].Default);
        Assert.NotEqual(schema.Revision, SettingsSchema.For(typeof(SmsSettings)).Revision);
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(Encoding.UTF8.GetBytes(text)).RootElement;

    public sealed class SampleSettings : ISettings
    {
        [SettingsField(Order = 0)]
        public string Name { get; set; } = string.Empty;

        [SettingsField(Order = 1, Sensitive = true)]
        public string? Secret { get; set; }

        [SettingsField(Order = 2, ReadOnly = true)]
        public string? Stamp { get; set; }

        [Range(0, 10), SettingsField(Order = 3)]
        public int Count { get; set; }

        [SettingsField(Order = 4)]
        public DayOfWeek Day { get; set; }
    }
}
