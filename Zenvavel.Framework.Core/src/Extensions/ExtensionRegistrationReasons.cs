/*
 * Maps a registration reason code, as passed to ExtensionRegistration.Refused, to a Persian
 * message; the known codes cover site registration, service outage, unknown package or version,
 * hash mismatch and blocking, and any other code gets the fallback.
 */
namespace Zenvavel.Framework.Core.Extensions;

public static class ExtensionRegistrationReasons
{
    public static string Describe(string? reason) => reason switch
    {
        "not_registered" => "این سایت هنوز در سرویس کنترل نسخه ثبت نشده است.",
        "service_unavailable" => "سرویس کنترل نسخه در دسترس نیست؛ اصالت بسته بررسی نشد.",
        "unknown_package" => "این بسته در مخزن ثبت نشده است.",
        "unknown_version" => "این نسخه از بسته در مخزن ثبت نشده است.",
        "hash_mismatch" => "محتوای بسته با نسخهٔ ثبت‌شده در مخزن یکسان نیست.",
        "blocked" => "این بسته در مخزن مسدود شده است.",
        _ => "اصالت این بسته تأیید نشد.",
    };
}
