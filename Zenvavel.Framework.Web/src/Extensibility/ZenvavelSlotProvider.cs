using Zenvavel.Framework.Core.Extensibility;

namespace Zenvavel.Framework.Web.Extensibility;

/// <summary>
/// The named collection points the shipped pages offer: site chrome every
/// visitor sees, the content pages themselves, and the pages that appear only
/// for a signed-in staff member.
///
/// Slots are named in advance, so that a client can opt into them later.
/// The names used by <c>Zenvavel.Framework.Web/Views</c> are the shipped
/// contract; rename one and every fragment assigned to it needs moving too,
/// because nothing else reports the mismatch - an assignment to a name no
/// page asks for is simply never rendered.
/// </summary>
internal sealed class ZenvavelSlotProvider : ISlotProvider
{
    /// <summary>
    /// Every slot is listed on each call; a name added here only shows content once a view renders
    /// that name.
    /// </summary>
    public IEnumerable<SlotDefinition> GetSlots() =>
    [
        Define("layout.head.start", "ابتدای head", "بلافاصله پس از باز شدن تگ head."),
        Define("layout.head.end", "انتهای head", "پیش از بسته شدن head؛ متا، استایل و تگ‌های تأیید."),
        Define("layout.body.start", "ابتدای body", "بلافاصله پس از باز شدن body؛ نوار اعلان و پرش به محتوا."),
        Define("layout.body.end", "انتهای body", "پیش از بسته شدن body؛ مودال‌ها و اسکریپت‌های تعویقی."),
        Define("layout.header.before", "پیش از هدر", "بالای هدر سایت؛ نوار اطلاع‌رسانی."),
        Define("layout.header.end", "انتهای هدر", "درون هدر پس از منو؛ سبد خرید، جست‌وجو، حساب کاربری."),
        Define("layout.header.after", "پس از هدر", "زیر هدر و بالای محتوای صفحه."),
        Define("layout.content.before", "پیش از محتوا", "بالای ناحیهٔ محتوای اصلی هر صفحه."),
        Define("layout.content.after", "پس از محتوا", "پایین ناحیهٔ محتوای اصلی هر صفحه."),
        Define("layout.footer.before", "پیش از فوتر", "بالای فوتر سایت."),
        Define("layout.footer.end", "انتهای فوتر", "درون فوتر، در انتهای آن."),
        Define("content.title.after", "پس از عنوان مطلب", "میان عنوان و بدنهٔ یک محتوای تکی."),
        Define("content.body.before", "پیش از بدنهٔ مطلب", "بلافاصله پیش از بدنهٔ محتوای تکی."),
        Define("content.body.after", "پس از بدنهٔ مطلب", "بلافاصله پس از بدنه؛ اشتراک‌گذاری، مطالب مرتبط، افزودن به سبد."),
        Define("content.meta.after", "پس از اطلاعات مطلب", "پس از سطر نویسنده و تاریخ."),
        Define("content.comments.before", "پیش از دیدگاه‌ها", "بالای ناحیهٔ دیدگاه‌ها."),
        Define("content.comments.after", "پس از دیدگاه‌ها", "پایین ناحیهٔ دیدگاه‌ها."),
        Define("admin.topbar.end", "انتهای نوار بالای مدیریت", "چیپ وضعیت و دکمه‌های سریع ماژول‌ها."),
        Define("admin.sidebar.end", "انتهای منوی مدیریت", "زیر منوی کناری پیشخوان."),
        Define("admin.dashboard", "پیشخوان مدیریت", "کارت‌های خلاصهٔ ماژول‌ها در پیشخوان."),
        Define("admin.page.actions", "کنش‌های صفحهٔ مدیریت", "ناحیهٔ دکمه‌های کنار عنوان صفحه."),
    ];

    /// <summary>
    /// All slots defined here are owned by "platform", which marks them apart from slots that
    /// modules add.
    /// </summary>
    private static SlotDefinition Define(string name, string displayName, string description) => new()
    {
        Name = name,
        DisplayName = displayName,
        Description = description,
        Owner = "platform",
    };
}
