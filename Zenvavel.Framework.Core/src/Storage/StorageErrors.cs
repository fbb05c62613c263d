/*
 * Supplies the storage errors as Error values, each pairing a fixed "storage." code with a
 * message; the parameterised ones splice their argument into the message.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Storage;

/// <summary>The errors of file storage and its providers.</summary>
public static class StorageErrors
{
    /// <summary>
    /// This is an expression-bodied property, so every read builds a new Error instance rather than
    /// returning a shared one.
    /// </summary>
    public static Error NotConfigured => new("storage.not_configured", "هیچ فضای ذخیره‌سازی فایل پیکربندی نشده است.");

    public static Error InvalidKey => new("storage.invalid_key", "نشانی فایل در فضای ذخیره‌سازی معتبر نیست.");

    public static Error NotFound => new("storage.not_found", "فایل در فضای ذخیره‌سازی پیدا نشد.");

    public static Error UnknownProvider(string? providerId)
        => new("storage.unknown_provider", $"فضای ذخیره‌سازی «{providerId}» روی این سایت نصب نیست.");

    public static Error UnsupportedType(string contentType)
        => new("storage.unsupported_type", $"نوع فایل «{contentType}» پذیرفته نیست.");

    /// <summary>
    /// The limit is shown in mebibytes with at most one decimal: 5242880 gives 5, and 1572864 gives
    /// 1.5.
    /// </summary>
    public static Error TooLarge(long limitBytes)
        => new("storage.too_large", $"حجم فایل بیش از حد مجاز ({limitBytes / (1024.0 * 1024):0.#} مگابایت) است.");

    /// <summary>The provider could not be reached or refused the operation.</summary>
    public static Error Transport(string detail)
        => new("storage.transport", $"ارتباط با فضای ذخیره‌سازی ناموفق بود: {detail}");
}
