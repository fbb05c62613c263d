/*
 * Supplies a fixed list of guide topics for the built-in screens. Every topic is created by Guide,
 * which stamps Owner as "platform". Admin is a shorthand that sets the admin audience. Entries are
 * written grouped by their group string, so a new topic belongs beside the others that share its
 * group. The key is the lookup handle, and each key in the list differs from every other.
 */
using Zenvavel.Framework.Core.Guides;

namespace Zenvavel.Platform.Composition;

/// <summary>Contextual help for the built-in administration screens and the user's profile,
/// each topic addressed by a fixed key.</summary>
internal sealed class PlatformGuideTopicProvider : IGuideTopicProvider
{
    /// <summary>
    /// Each call returns a newly built sequence of 32 topics: 31 admin topics, then one
    /// user-audience topic for the profile page. Keys are dotted strings such as
    /// "admin.pages.index", and screens look topics up by them, so renaming a key detaches its
    /// help.
    /// </summary>
    public IEnumerable<GuideTopic> GetTopics() =>
    [
        Admin("admin.dashboard", "داشبورد مدیریت", "عمومی", "نمای کلی وضعیت سایت پس از ورود به پنل."),

        Admin("admin.pages.index", "برگه‌ها", "محتوا", "فهرست برگه‌ها، وضعیت انتشار و عملیات گروهی."),
        Admin("admin.pages.edit", "ویرایش برگه", "محتوا", "فرم برگه: محتوا، سئو، انتشار و تصویر شاخص."),
        Admin("admin.pagebuilder.editor", "صفحه‌ساز", "محتوا", "ویرایشگر بصری برگه‌ها و تنظیمات سایت."),
        Admin("admin.blocks.index", "بلوک‌های تکرارشونده", "محتوا", "بخش‌های قابل استفادهٔ مجدد در صفحه‌ساز."),
        Admin("admin.layouts.index", "هدر و فوتر", "محتوا", "ساخت سربرگ و پاصفحهٔ سایت با صفحه‌ساز."),
        Admin("admin.builder.surfaces", "طراحی صفحه‌های ماژول‌ها", "محتوا", "صفحه‌هایی که یک افزونه می‌سازد و با همین صفحه‌ساز طراحی می‌شوند."),
        Admin("admin.posts.index", "نوشته‌ها", "محتوا", "فهرست نوشته‌ها، فیلترها و ویرایش سریع."),
        Admin("admin.posts.edit", "ویرایش نوشته", "محتوا", "فرم نوشته: متن، دسته‌ها، برچسب‌ها و زمان‌بندی."),
        Admin("admin.posts.comments", "دیدگاه‌ها", "محتوا", "تأیید، رد و مدیریت دیدگاه‌های کاربران."),
        Admin("admin.taxonomy.index", "دسته‌ها و برچسب‌ها", "محتوا", "ساختار دسته‌بندی و برچسب‌گذاری محتوا."),
        Admin("admin.media.index", "کتابخانهٔ رسانه", "محتوا", "بارگذاری، سازمان‌دهی و انتخاب فایل‌ها."),
        Admin("admin.forms.index", "فرم‌ساز", "محتوا", "ساخت فرم‌های سفارشی و مدیریت فیلدها."),
        Admin("admin.forms.submissions", "ثبت‌های فرم", "محتوا", "مشاهده و خروجی گرفتن از پاسخ‌های فرم."),
        Admin("admin.menus.index", "منوها", "محتوا", "ساخت منوهای سایت و چیدمان آیتم‌ها."),

        Admin("admin.themes.index", "قالب‌ها", "ظاهر و افزونه", "نصب، فعال‌سازی و پیش‌نمایش قالب."),
        Admin("admin.plugins.index", "افزونه‌ها", "ظاهر و افزونه", "نصب افزونه از مخزن و مدیریت وضعیت آن‌ها."),

        Admin("admin.users.index", "کاربران", "کاربران", "مدیریت حساب‌ها، نقش‌ها و دسترسی‌های مستقیم."),
        Admin("admin.roles.index", "نقش‌ها", "کاربران", "تعریف نقش و اختصاص مجوزها به آن."),
        Admin("admin.permissions.index", "مجوزها", "کاربران", "فهرست مجوزهای اعلام‌شده توسط هسته و ماژول‌ها."),

        Admin("admin.settings.site", "تنظیمات سایت", "پیکربندی", "هویت سایت، آدرس‌ها و گزینه‌های عمومی."),
        Admin("admin.settings.layout", "قالب و لایه‌بندی", "پیکربندی", "هدر و فوتر پیش‌فرض سایت."),
        Admin("admin.settings.email", "تنظیمات ایمیل", "پیکربندی", "پیکربندی SMTP و قالب‌های اعلان."),
        Admin("admin.settings.authentication", "ورود با سرویس‌ها", "پیکربندی", "کلیدهای ورود با گوگل و سایر سرویس‌ها."),
        Admin("admin.seo.settings", "تنظیمات سئو", "پیکربندی", "الگوی عنوان، نقشهٔ سایت و قواعد ربات‌ها."),
        Admin("admin.seo.redirects", "ریدایرکت‌ها", "پیکربندی", "قواعد انتقال ۳۰۱ و ۳۰۲ آدرس‌های محلی."),
        Admin("admin.localization.languages", "زبان‌ها", "پیکربندی", "زبان‌های فعال سایت و زبان پیش‌فرض."),
        Admin("admin.localization.translations", "ترجمه‌ها", "پیکربندی", "ویرایش متن‌های رابط کاربری."),

        Admin("admin.system.update", "به‌روزرسانی سامانه", "سامانه", "بررسی و نصب نسخهٔ جدید و وضعیت لایسنس."),
        Admin("admin.audit.activity", "گزارش فعالیت", "سامانه", "چه کسی چه کاری انجام داده است."),
        Admin("admin.audit.system", "لاگ سامانه", "سامانه", "خطاها و رویدادهای فنی ثبت‌شده."),

        Guide("my.profile", "پروفایل من", GuideAudience.User, "حساب کاربری", "ویرایش اطلاعات شخصی و اتصال حساب‌ها."),
    ];

    /// <summary>
    /// Parameter order differs from Guide: the audience is implied, and the group comes right after
    /// the title.
    /// </summary>
    private static GuideTopic Admin(string key, string title, string group, string description) => Guide(key, title, GuideAudience.Admin, group, description);

    /// <summary>
    /// Owner is hard-coded, so every topic from this provider reports the same owner no matter
    /// which feature's screen it describes.
    /// </summary>
    private static GuideTopic Guide(string key, string title, GuideAudience audience, string group, string description) => new()
    {
        Key = key,
        Title = title,
        Audience = audience,
        Group = group,
        Description = description,
        Owner = "platform",
    };
}
