using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Imaging;

public static class ImagingErrors
{
    /// <summary>
    /// Fixed errors are single shared instances with stable codes and Persian messages.
    /// </summary>
    public static Error NotAnImage { get; } = new("imaging.not_an_image", "فایل یک تصویر خوانا نیست.");

    public static Error TooLarge { get; } = new("imaging.too_large", "ابعاد تصویر بیش از حد مجاز است.");

    public static Error InvalidRequest { get; } = new("imaging.invalid_request", "تنظیمات پردازش تصویر معتبر نیست.");

    public static Error UnsupportedFormat { get; } = new("imaging.unsupported_format", "این قالب تصویر پشتیبانی نمی‌شود.");

    /// <summary>
    /// Builds a new error on each call, appending the detail to the message.
    /// </summary>
    public static Error Failed(string detail) => new("imaging.failed", $"پردازش تصویر ناموفق بود: {detail}");
}
