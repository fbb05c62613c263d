namespace Zenvavel.Framework.Core.Extensions;

/// <summary>The repository's provenance verdict on one package version.</summary>
public sealed record ExtensionRegistration(
    bool Registered,
    string Reason,
    string Message,
    ModuleLicenseTier Tier,
    string? ResolvedVersion,
    DateTime? PublishedAtUtc,
    string? DisplayName,
    string? Author)
{
    public static ExtensionRegistration Refused(string reason) =>
        new(false, reason, ExtensionRegistrationReasons.Describe(reason), ModuleLicenseTier.LicenseRequired, null, null, null, null);
}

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
