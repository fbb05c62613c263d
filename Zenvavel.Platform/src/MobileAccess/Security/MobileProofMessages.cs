using Zenvavel.Platform.Features.MobileAccess.Services;

namespace Zenvavel.Platform.Features.MobileAccess.Security;

/// <summary>
/// Translates a <see cref="MobileProofFailure"/> into the Persian sentence the
/// phone is shown. Kept distinct per cause on purpose: a stale clock and a replayed
/// signature both look like "access denied" and point at different fixes.
/// </summary>
internal static class MobileProofMessages
{
    public static string Describe(MobileProofFailure failure)
    {
        // Any failure value not listed, including ones added later, falls back to the generic
        // sentence rather than throwing.
        return failure switch
        {
            MobileProofFailure.Missing => "امضای دستگاه همراه درخواست ارسال نشده است.",
            MobileProofFailure.Expired => "ساعت دستگاه با سرور اختلاف زیادی دارد؛ ساعت گوشی را تنظیم کنید.",
            MobileProofFailure.Replayed => "این امضا قبلاً استفاده شده است.",
            MobileProofFailure.WrongTarget => "امضای دستگاه برای این درخواست ساخته نشده است.",
            MobileProofFailure.WrongBinding => "امضای دستگاه به کد اتصال درست گره نخورده است.",
            _ => "امضای دستگاه معتبر نیست.",
        };
    }
}
