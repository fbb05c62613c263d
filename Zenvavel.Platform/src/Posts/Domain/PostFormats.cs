namespace Zenvavel.Platform.Features.Posts.Domain;

/// <summary>Recognised post formats; values outside this set are treated as standard.</summary>
public static class PostFormats
{
    /// <summary>
    /// A value outside this set is treated as Standard. A new format therefore renders as standard
    /// until it is added here.
    /// </summary>
    public const string Standard = "standard";
    public const string Gallery = "gallery";
    public const string Video = "video";
    public const string Audio = "audio";
    public const string Quote = "quote";
    public const string Link = "link";
}
