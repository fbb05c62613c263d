namespace Zenvavel.Platform.Features.Installer.Services;

/// <summary>نتیجه اجرای مرحله نصب.</summary>
/// <param name="Success">آیا عملیات با موفقیت انجام شد؟</param>
/// <param name="Message">پیام فارسی قابل نمایش به کاربر.</param>
/// <param name="Errors">جزئیات خطا به تفکیک فیلد (در صورت وجود).</param>
public sealed record InstallOutcome(
    bool Success,
    string Message,
    IReadOnlyDictionary<string, string[]>? Errors = null);
