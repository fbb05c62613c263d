using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Storage;

/// <summary>The errors of resumable (chunked) uploads.</summary>
public static class ChunkedUploadErrors
{
    public static Error InvalidRequest => new("upload.invalid_request", "درخواست آپلود معتبر نیست.");

    /// <summary>Unknown, expired or already finished session.</summary>
    public static Error NotFound => new("upload.not_found", "جلسهٔ آپلود پیدا نشد یا منقضی شده است.");

    /// <summary>The session belongs to someone else.</summary>
    public static Error Forbidden => new("upload.forbidden", "این جلسهٔ آپلود متعلق به شما نیست.");

    public static Error TooLarge => new("upload.too_large", "حجم فایل بیش از حد مجاز است.");

    public static Error Incomplete => new("upload.incomplete", "همهٔ بخش‌های فایل هنوز دریافت نشده است.");

    /// <summary>The chunk does not start where the received bytes end; the message carries where to resume.</summary>
    public static Error OffsetMismatch(long receivedBytes)
        => new("upload.offset_mismatch", $"ادامهٔ آپلود باید از بایت {receivedBytes} باشد.");
}
