/*
 * Publishes a fixed list of the platform's translatable strings through
 * ITranslationStringProvider. Each entry gives a dotted key, a Persian text and a Persian note on
 * where the text appears. The keys are grouped by prefix: theme for public pages, panel for the
 * user panel, posts.archive for archive titles and breadcrumbs, forms for the honeypot field and
 * identity.profile for the profile-completion banner.
 */
using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Platform.Features.Localization.Services;

/// <summary>Supplies the platform's own translatable strings.</summary>
/// <remarks>
/// These strings live in code rather than in any data table, so the platform publishes the list itself.
/// </remarks>
internal sealed class PlatformTranslationStringProvider : ITranslationStringProvider
{
    /// <summary>
    /// Each call builds a new collection from these literals; nothing is cached or read from
    /// storage. Entries that contain {0} or {1} are composite format strings, so callers pass the
    /// arguments in that order and a translation must keep the same placeholders. search_in_title
    /// and paged_title take two arguments, and the other formatted entries take one.
    /// field_separator holds a Persian comma followed by a space, so two missing field names join
    /// as "نام، ایمیل".
    /// </summary>
    public IEnumerable<TranslationStringDefinition> GetStrings() =>
    [
        new("theme.read_more", "ادامه مطلب", "دکمهٔ ادامهٔ خواندن در فهرست نوشته‌ها"),
        new("theme.published_on", "منتشر شده در", "برچسب تاریخ انتشار نوشته"),
        new("theme.written_by", "نویسنده", "برچسب نویسندهٔ نوشته"),
        new("theme.categories", "دسته‌ها", "برچسب فهرست دسته‌های نوشته"),
        new("theme.tags", "برچسب‌ها", "برچسب فهرست برچسب‌های نوشته"),
        new("theme.comments", "دیدگاه‌ها", "عنوان بخش دیدگاه‌ها"),
        new("theme.no_results", "چیزی یافت نشد.", "پیام خالی بودن فهرست"),
        new("theme.search", "جستجو", "برچسب و دکمهٔ جستجو"),
        new("theme.previous", "قبلی", "پیمایش صفحه‌بندی"),
        new("theme.next", "بعدی", "پیمایش صفحه‌بندی"),
        new("theme.language", "زبان", "عنوان انتخابگر زبان"),
        new("theme.untranslated", "ترجمه‌نشده", "نشانهٔ نبود ترجمهٔ این محتوا در یک زبان"),
        new("theme.home", "خانه", "پیوند خانه"),

        // The account panel and its page title.
        new("panel.my.title", "پنل کاربری", "عنوان پنل کاربری در مسیر صفحه"),
        new("panel.my.menu_label", "حساب من", "سرعنوان منوی پنل کاربری"),
        new("panel.my.guest_name", "کاربر گرامی", "خطاب کاربر بی‌نام در داشبورد پنل کاربری"),
        new("panel.menu.my.dashboard", "داشبورد", "عنوان آیتم داشبورد در منوی پنل کاربری"),
        new("panel.menu.my.profile", "پروفایل من", "عنوان آیتم پروفایل در منوی پنل کاربری"),

        new("posts.archive.all_title", "همه مطالب", "عنوان آرشیو همهٔ مطالب"),
        new("posts.archive.all_description", "آخرین مطالب منتشرشده", "توضیح آرشیو همهٔ مطالب"),
        new("posts.archive.search_title", "نتایج جست‌وجو برای «{0}»", "عنوان صفحهٔ نتایج جست‌وجو"),
        new("posts.archive.search_in_title", "جست‌وجو در {0}: «{1}»", "عنوان جست‌وجو در یک نوع محتوا"),
        new("posts.archive.category_title", "دسته: {0}", "عنوان آرشیو یک دسته"),
        new("posts.archive.tag_title", "برچسب: {0}", "عنوان آرشیو یک برچسب"),
        new("posts.archive.author_title", "نوشته‌های {0}", "عنوان آرشیو یک نویسنده"),
        new("posts.archive.author_fallback", "نویسنده", "نام جانشین نویسندهٔ بی‌نام"),
        new("posts.archive.paged_title", "{0} — صفحه {1}", "عنوان صفحه‌های دوم به بعد آرشیو"),
        new("posts.archive.home", "خانه", "اولین پلهٔ مسیر صفحه در آرشیو"),

        // Shared by every honeypot-protected form.
        new("forms.honeypot_label", "این فیلد را خالی بگذارید", "برچسب فیلد تلهٔ ربات در فرم‌ها و دیدگاه‌ها"),

        // The profile-completeness banner, including the separator between the names of missing fields.
        new("identity.profile.banner_title", "پروفایل شما کامل نیست", "عنوان بنر تکمیل پروفایل"),
        new("identity.profile.banner_body", "برای استفادهٔ کامل از خدمات سایت، این موارد را تکمیل کنید:", "متن بنر تکمیل پروفایل"),
        new("identity.profile.complete_action", "تکمیل پروفایل", "دکمهٔ بنر تکمیل پروفایل"),
        new("identity.profile.completion_aria", "درصد تکمیل پروفایل", "برچسب دسترس‌پذیری نوار درصد تکمیل"),
        new("identity.profile.field_separator", "، ", "جداکنندهٔ نام فیلدهای ناقص"),
        new("identity.profile.field.first_name", "نام", "فیلد ناقص پروفایل"),
        new("identity.profile.field.last_name", "نام خانوادگی", "فیلد ناقص پروفایل"),
        new("identity.profile.field.mobile", "شماره موبایل", "فیلد ناقص پروفایل"),
        new("identity.profile.field.mobile_confirmed", "تأیید شماره موبایل", "فیلد ناقص پروفایل"),
        new("identity.profile.field.email", "ایمیل", "فیلد ناقص پروفایل"),
        new("identity.profile.field.email_confirmed", "تأیید ایمیل", "فیلد ناقص پروفایل"),
    ];
}
