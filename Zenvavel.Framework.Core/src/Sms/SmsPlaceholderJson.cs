using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Zenvavel.Framework.Core.Sms;

/// <summary>
/// How parameter values are written into a gateway's JSON payload: Persian and other letters
/// stay readable rather than turning into \u escapes, while quotes, control characters and
/// HTML-sensitive characters are still escaped.
/// </summary>
public static class SmsPlaceholderJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };
}
