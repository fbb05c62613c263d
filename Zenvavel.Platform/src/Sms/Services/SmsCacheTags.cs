namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>Cache tags used by the SMS services.</summary>
public static class SmsCacheTags
{
    /// <summary>Invalidates cached setting and template reads.</summary>
    public const string All = "zenvavel-sms";
}
