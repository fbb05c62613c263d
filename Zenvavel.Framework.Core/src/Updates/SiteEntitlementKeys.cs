namespace Zenvavel.Framework.Core.Updates;

public static class SiteEntitlementKeys
{
    /// <summary>The display label of an entitlement key; an unknown key is shown as given.</summary>
    public static string Label(string key) => key switch
    {
        "plugins.browse" => "مرور افزونه‌ها",
        "plugins.install" => "نصب افزونه‌ها",
        "themes.browse" => "مرور پوسته‌ها",
        "themes.install" => "نصب پوسته‌ها",
        "extensions.sideload" => "بارگذاری دستی افزونه و پوسته",
        "multisite.network" => "شبکه چندسایتی",
        "multisite.domains" => "دامنه‌های اضافه",
        _ => key,
    };
}
