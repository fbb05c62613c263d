namespace Zenvavel.Framework.Core.Guides;

public static class GuideNoteTones
{
    /// <summary>The CSS tone of a note: one of <c>info</c>, <c>tip</c>, <c>warning</c>, <c>danger</c>; anything else is <c>info</c>.</summary>
    public static string Normalize(string? tone) => tone?.Trim().ToLowerInvariant() switch
    {
        "tip" => "tip",
        "warning" => "warning",
        "danger" => "danger",
        _ => "info",
    };
}
