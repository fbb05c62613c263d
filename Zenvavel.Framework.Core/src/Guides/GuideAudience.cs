namespace Zenvavel.Framework.Core.Guides;

/// <summary>Who a guide is written for.</summary>
public enum GuideAudience
{
    Public,
    Member,
    Admin,
    /// <summary>The same audience as <see cref="Member"/>: signed-in users' own pages.</summary>
    User = Member,
}

public static class GuideAudiences
{
    /// <summary>The lower-case name used in guide URLs and service paths.</summary>
    public static string Name(GuideAudience audience) => audience switch
    {
        GuideAudience.Admin => "admin",
        GuideAudience.Member => "member",
        _ => "public",
    };

    public static bool TryParse(string? value, out GuideAudience audience)
    {
        foreach (var candidate in Enum.GetValues<GuideAudience>())
        {
            if (string.Equals(Name(candidate), value?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                audience = candidate;
                return true;
            }
        }
        audience = default;
        return false;
    }
}
