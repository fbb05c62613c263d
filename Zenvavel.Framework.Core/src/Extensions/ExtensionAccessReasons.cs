/*
 * Maps a repository access reason code to a fixed Persian message for display; a null or
 * unrecognised code falls to the final default message.
 */
namespace Zenvavel.Framework.Core.Extensions;

public static class ExtensionAccessReasons
{
    public static string Describe(string? reason) => reason switch
    {
        "license_required" => "نصب این بسته به لایسنس آن نیاز دارد.",
        "not_entitled" => "لایسنس این سایت شامل نصب این بسته نیست.",
        "platform_version" => "این بسته با نسخهٔ فعلی سامانه سازگار نیست.",
        "blocked" => "این بسته در مخزن مسدود شده است.",
        _ => "این بسته برای این سایت قابل نصب نیست.",
    };
}
