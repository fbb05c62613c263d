using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// The shared data-file shape behind both translation sources: a flat JSON object of resource keys to display
/// strings, with the comment and trailing-comma leniency a file edited by hand wants.
/// </summary>
internal static class TranslationJson
{
    /// <summary>
    /// Web defaults make property matching case-insensitive; comments are skipped and trailing
    /// commas accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Parses one data file's contents. A malformed file contributes nothing and is reported — logged and skipped,
    /// like a nonexistent path — rather than failing the request that happened to trigger the load.
    /// </summary>
    public static Dictionary<string, string> Parse(string json, ILogger logger, string origin)
    {
        try
        {
            // A literal JSON null yields an empty map instead of null.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json, Options) ?? new Dictionary<string, string>();
        }
        catch (JsonException exception)
        {
            logger.LogWarning(exception, "Translation file {Origin} is not valid JSON and was skipped.", origin);

            return new Dictionary<string, string>();
        }
    }
}
