using System.Globalization;

namespace Zenvavel.Framework.Core.Guides;

public static class GuideCultures
{
    /// <summary>Admin guides are written in Persian, like the admin screens; others follow the request's UI language.</summary>
    public static string For(GuideAudience audience) =>
        audience == GuideAudience.Admin ? "fa" : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
}
