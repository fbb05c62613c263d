/*
 * String constants for the grant sources the update service reports, with a check for the known
 * values and Persian display labels.
 */
namespace Zenvavel.Framework.Core.Extensions;

/// <summary>How a grant was obtained, as the update service names it.</summary>
public static class ExtensionGrantSources
{
    public const string Purchase = "purchase";
    public const string Code = "code";
    public const string Subscription = "subscription";
    public const string Trial = "trial";

    public static bool IsKnown(string? source) => source is Purchase or Code or Subscription or Trial;

    /// <summary>
    /// An unknown source is shown as its raw text and a null source as an empty string, so the
    /// label is never null.
    /// </summary>
    public static string Label(string? source) => source switch
    {
        Purchase => "خرید",
        Code => "کد لایسنس",
        Subscription => "اشتراک",
        Trial => "دوره آزمایشی",
        _ => source ?? string.Empty,
    };
}
