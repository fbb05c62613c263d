/*
 * Maps a grant refusal reason, as carried in ExtensionGrantState.Reason, to a Persian message; a
 * null or unrecognised reason gets the final fallback message.
 */
namespace Zenvavel.Framework.Core.Extensions;

public static class ExtensionGrantRefusals
{
    public static string Describe(string? reason) => reason switch
    {
        "license_required" => "این بسته به لایسنس نیاز دارد و مجوزی برای این سایت ثبت نشده است.",
        "expired" => "مجوز این بسته منقضی شده است.",
        "stale" => "مجوز این بسته مدتی است تمدید نشده است؛ اتصال سایت به سرویس کنترل نسخه را بررسی کنید.",
        _ => "مجوز این بسته معتبر نیست.",
    };
}
