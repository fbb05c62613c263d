using System;
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.Settings;

/// <summary>
/// Administrator-owned settings for authenticated UI surfaces.
/// The admin panel and authentication pages are deliberately independent: each can have its own
/// branding assets, labels, and cover image.
/// </summary>
public sealed class PanelUiSettings : ISettings
{
    /// <summary>
    /// These are static members, so they describe the settings type itself and are read without an
    /// instance: key "platform.panel-ui", global scope, version 1.
    /// </summary>
    public static string SettingsKey => "platform.panel-ui";
    public static SettingsScope Scope => SettingsScope.Global;
    public static int Version => 1;

    public PanelShellSettings Shell { get; set; } = new();

    public AuthShellSettings Auth { get; set; } = new();

    public LoginPageSettings Login { get; set; } = new();

    public RegistrationPageSettings Registration { get; set; } = new();

    public PasswordRecoveryPageSettings PasswordRecovery { get; set; } = new();

    /// <summary>
    /// Both dashboards share one class, but each factory call returns a new instance, so editing
    /// the admin dashboard never changes the member dashboard.
    /// </summary>
    public DashboardPageSettings AdminDashboard { get; set; } = DashboardPageSettings.CreateAdmin();

    public DashboardPageSettings MemberDashboard { get; set; } = DashboardPageSettings.CreateMember();

    /// <summary>
    /// The nested initializers have no new, so they set properties on the Auth and Shell instances
    /// the property initializers already created rather than replacing them, and every other
    /// default in those two sections stays. These two values are the only ones a plain new
    /// PanelUiSettings() leaves null.
    /// </summary>
    public static PanelUiSettings CreateInstallDefaults() => new()
    {
        Auth =
        {
            CoverImageUrl = "platform:images/auth/zenvavel-auth-cover.webp"
        },
        Shell =
        {
            CopyrightText = "© {year} {site}. تمامی حقوق محفوظ است."
        }
    };
}

public sealed class PanelShellSettings
{
    /// <summary>
    /// Asset fields accept up to 1024 characters. Their defaults are "platform:"-prefixed
    /// references rather than paths, and this class keeps them as plain strings without resolving
    /// them.
    /// </summary>
    [Required]
    [StringLength(1024)]
    [Display(Name = "لوگوی پنل در زمینه روشن")]
    public string LogoUrl { get; set; } = "platform:images/brand/zenvavel-logo.png";

    [Required]
    [StringLength(1024)]
    [Display(Name = "لوگوی پنل در زمینه تیره")]
    public string LogoLightUrl { get; set; } = "platform:images/brand/zenvavel-logo-light.png";

    [Required]
    [StringLength(1024)]
    [Display(Name = "نشان فشرده در زمینه روشن")]
    public string MarkUrl { get; set; } = "platform:images/brand/zenvavel-mark.png";

    [Required]
    [StringLength(1024)]
    [Display(Name = "نشان فشرده در زمینه تیره")]
    public string MarkLightUrl { get; set; } = "platform:images/brand/zenvavel-mark-light.png";

    [Required]
    [StringLength(128)]
    [Display(Name = "متن جست\u200Cوجوی پنل")]
    public string SearchPlaceholder { get; set; } = "جستجو در بخش\u200Cهای مدیریت…";

    /// <summary>
    /// Unlike its neighbours this has no Required, so null or empty passes validation, since
    /// StringLength accepts null. It defaults to null, and only CreateInstallDefaults gives it
    /// text: a template with {year} and {site} tokens that nothing in this class substitutes.
    /// </summary>
    [StringLength(256)]
    [Display(Name = "متن حقوقی پنل")]
    public string CopyrightText { get; set; } = null!;

    [Required]
    [StringLength(64)]
    [Display(Name = "برچسب مشاهده سایت")]
    public string SiteLinkText { get; set; } = "مشاهدهٔ سایت";

    [Required]
    [StringLength(64)]
    [Display(Name = "عنوان دسترسی سریع")]
    public string QuickMenuTitle { get; set; } = "دسترسی سریع";

    [Required]
    [StringLength(64)]
    [Display(Name = "برچسب همه بخش\u200Cها")]
    public string QuickMenuAllText { get; set; } = "همهٔ بخش\u200Cها";
}

public sealed class AuthShellSettings
{
    [Required]
    [StringLength(1024)]
    [Display(Name = "لوگوی بالای فرم")]
    public string MainLogoUrl { get; set; } = "platform:images/brand/zenvavel-logo.png";

    [Required]
    [StringLength(1024)]
    [Display(Name = "لوگوی روی کاور")]
    public string CoverLogoUrl { get; set; } = "platform:images/brand/zenvavel-logo-light.png";

    [StringLength(1024)]
    [Display(Name = "تصویر کاور صفحات ورود")]
    public string CoverImageUrl { get; set; } = null!;

    [Required]
    [StringLength(128)]
    [Display(Name = "عنوان روی کاور")]
    public string CoverTitle { get; set; } = "سامانهٔ مدیریت محتوای پوشش";

    [Required]
    [StringLength(256)]
    [Display(Name = "توضیح روی کاور")]
    public string CoverDescription { get; set; } = "ساخت، انتشار و مدیریت وب\u200Cسایت — از یک پنل ساده، سریع و فارسی.";

    /// <summary>
    /// The badges are three fixed slots rather than a collection, so the number of badges can only
    /// change by adding or removing properties.
    /// </summary>
    [Required]
    [StringLength(64)]
    [Display(Name = "برچسب اول کاور")]
    public string CoverBadgeOne { get; set; } = "صفحه\u200Cساز بصری";

    [Required]
    [StringLength(64)]
    [Display(Name = "برچسب دوم کاور")]
    public string CoverBadgeTwo { get; set; } = "چندزبانه";

    [Required]
    [StringLength(64)]
    [Display(Name = "برچسب سوم کاور")]
    public string CoverBadgeThree { get; set; } = "امن و به\u200Cروز";
}

/// <summary>
/// The login, registration and recovery text classes carry no Display names, unlike the two shell
/// classes. Every field in them is Required, so clearing a label fails validation instead of
/// leaving that text blank.
/// </summary>
public sealed class LoginPageSettings
{
    [Required]
    [StringLength(64)]
    public string PageTitle { get; set; } = "ورود";

    [Required]
    [StringLength(64)]
    public string Kicker { get; set; } = "خوش آمدید";

    [Required]
    [StringLength(128)]
    public string Title { get; set; } = "ورود به حساب کاربری";

    [Required]
    [StringLength(256)]
    public string Description { get; set; } = "برای ادامه، اطلاعات حساب خود را وارد کنید.";

    [Required]
    [StringLength(128)]
    public string UserNameLabel { get; set; } = "نام کاربری، موبایل یا ایمیل";

    [Required]
    [StringLength(128)]
    public string UserNamePlaceholder { get; set; } = "نام کاربری، موبایل یا ایمیل";

    [Required]
    [StringLength(96)]
    public string ForgotPasswordText { get; set; } = "گذرواژه را فراموش کرده\u200Cاید؟";

    [Required]
    [StringLength(64)]
    public string PasswordLabel { get; set; } = "گذرواژه";

    [Required]
    [StringLength(128)]
    public string PasswordPlaceholder { get; set; } = "گذرواژه خود را وارد کنید";

    [Required]
    [StringLength(64)]
    public string RememberMeText { get; set; } = "مرا به خاطر بسپار";

    [Required]
    [StringLength(64)]
    public string SecureNoteText { get; set; } = "ورود محافظت\u200Cشده";

    [Required]
    [StringLength(64)]
    public string SubmitText { get; set; } = "ورود به پنل";

    [Required]
    [StringLength(64)]
    public string OtpButtonText { get; set; } = "ورود با کد یک\u200Cبارمصرف";

    [Required]
    [StringLength(128)]
    public string RegisterPrompt { get; set; } = "هنوز حساب کاربری ندارید؟";

    [Required]
    [StringLength(64)]
    public string RegisterLinkText { get; set; } = "ساخت حساب جدید";
}

public sealed class RegistrationPageSettings
{
    [Required]
    [StringLength(64)]
    public string PageTitle { get; set; } = "ثبت\u200Cنام";

    [Required]
    [StringLength(64)]
    public string Kicker { get; set; } = "شروع یک تجربه تازه";

    [Required]
    [StringLength(128)]
    public string Title { get; set; } = "ساخت حساب کاربری";

    [Required]
    [StringLength(256)]
    public string Description { get; set; } = "اطلاعات خود را دقیق وارد کنید. موارد ستاره\u200Cدار الزامی هستند.";

    [Required]
    [StringLength(64)]
    public string FirstNameLabel { get; set; } = "نام";

    [Required]
    [StringLength(96)]
    public string FirstNamePlaceholder { get; set; } = "نام";

    [Required]
    [StringLength(64)]
    public string LastNameLabel { get; set; } = "نام خانوادگی";

    [Required]
    [StringLength(96)]
    public string LastNamePlaceholder { get; set; } = "نام خانوادگی";

    [Required]
    [StringLength(96)]
    public string MobileLabel { get; set; } = "شماره موبایل";

    [Required]
    [StringLength(96)]
    public string MobilePlaceholder { get; set; } = "09121234567";

    /// <summary>
    /// Required here constrains the label string only. It says nothing about whether the form field
    /// this label describes must be filled in.
    /// </summary>
    [Required]
    [StringLength(96)]
    public string NationalCodeLabel { get; set; } = "کد ملی (اختیاری)";

    [Required]
    [StringLength(96)]
    public string NationalCodePlaceholder { get; set; } = "کد ملی ۱۰ رقمی";

    [Required]
    [StringLength(96)]
    public string EmailLabel { get; set; } = "ایمیل (اختیاری)";

    [Required]
    [StringLength(128)]
    public string EmailPlaceholder { get; set; } = "name@example.com";

    [Required]
    [StringLength(64)]
    public string PasswordLabel { get; set; } = "گذرواژه";

    [Required]
    [StringLength(128)]
    public string PasswordPlaceholder { get; set; } = "یک گذرواژه قوی انتخاب کنید";

    [Required]
    [StringLength(96)]
    public string ConfirmPasswordLabel { get; set; } = "تکرار گذرواژه";

    [Required]
    [StringLength(128)]
    public string ConfirmPasswordPlaceholder { get; set; } = "گذرواژه را دوباره وارد کنید";

    [Required]
    [StringLength(256)]
    public string TermsText { get; set; } = "قوانین استفاده و سیاست حفظ حریم خصوصی را می\u200Cپذیرم.";

    [Required]
    [StringLength(64)]
    public string SubmitText { get; set; } = "ایجاد حساب کاربری";

    [Required]
    [StringLength(128)]
    public string LoginPrompt { get; set; } = "قبلاً ثبت\u200Cنام کرده\u200Cاید؟";

    [Required]
    [StringLength(64)]
    public string LoginLinkText { get; set; } = "وارد شوید";
}

/// <summary>
/// Like registration, this class ends with a LoginPrompt and LoginLinkText pair, but with its own
/// texts and the same 128 and 64 limits.
/// </summary>
public sealed class PasswordRecoveryPageSettings
{
    [Required]
    [StringLength(64)]
    public string PageTitle { get; set; } = "بازیابی گذرواژه";

    [Required]
    [StringLength(64)]
    public string Kicker { get; set; } = "نگران نباشید";

    [Required]
    [StringLength(128)]
    public string Title { get; set; } = "بازیابی گذرواژه";

    [Required]
    [StringLength(256)]
    public string Description { get; set; } = "ایمیل حساب خود را وارد کنید تا پیوند امن تغییر گذرواژه برایتان ارسال شود.";

    [Required]
    [StringLength(96)]
    public string EmailLabel { get; set; } = "ایمیل حساب کاربری";

    [Required]
    [StringLength(128)]
    public string EmailPlaceholder { get; set; } = "name@example.com";

    [Required]
    [StringLength(64)]
    public string SubmitText { get; set; } = "ارسال پیوند بازیابی";

    [Required]
    [StringLength(128)]
    public string LoginPrompt { get; set; } = "گذرواژه را به خاطر آوردید؟";

    [Required]
    [StringLength(64)]
    public string LoginLinkText { get; set; } = "بازگشت به ورود";
}

public sealed class DashboardPageSettings
{
    [Required]
    [StringLength(64)]
    public string PageTitle { get; set; } = "داشبورد";

    [Required]
    [StringLength(96)]
    public string Kicker { get; set; } = "پنل مدیریت پوشش";

    /// <summary>
    /// Braced tokens such as {user} here and {site} in DescriptionTemplate are stored as literal
    /// text, and nothing in this class replaces them.
    /// </summary>
    [Required]
    [StringLength(128)]
    public string GreetingTemplate { get; set; } = "خوش آمدید، {user}";

    /// <summary>
    /// At 512 characters this is the largest text limit in the file, because it holds a whole
    /// paragraph.
    /// </summary>
    [Required]
    [StringLength(512)]
    public string DescriptionTemplate { get; set; } = "مدیریت کامل «{site}» از همین\u200Cجا: محتوا، رسانه\u200Cها، ظاهر سایت و تنظیمات. هر بخشی که دسترسی\u200Cاش را دارید در فهرست زیر و در منوی کنار صفحه در دسترس است.";

    [Required]
    [StringLength(64)]
    public string PrimaryActionText { get; set; } = "مشاهدهٔ سایت";

    [Required]
    [StringLength(64)]
    public string SecondaryActionText { get; set; } = "پروفایل من";

    [Required]
    [StringLength(96)]
    public string SectionTitle { get; set; } = "دسترسی سریع";

    [Required]
    [StringLength(256)]
    public string EmptyStateText { get; set; } = "دسترسی فعالی برای نمایش وجود ندارد.";

    [Required]
    [StringLength(1024)]
    public string LogoUrl { get; set; } = "platform:images/brand/zenvavel-logo-light.png";

    /// <summary>
    /// The admin dashboard uses the property defaults unchanged.
    /// </summary>
    public static DashboardPageSettings CreateAdmin() => new();

    /// <summary>
    /// Overrides seven fields and keeps GreetingTemplate and LogoUrl from the defaults.
    /// PrimaryActionText and SecondaryActionText are the admin pair in reverse order, so the two
    /// dashboards lead with different actions.
    /// </summary>
    public static DashboardPageSettings CreateMember() => new()
    {
        PageTitle = "داشبورد من",
        Kicker = "حساب کاربری",
        DescriptionTemplate = "از این بخش به امکاناتی که برای حساب شما فعال شده دسترسی دارید.",
        PrimaryActionText = "پروفایل من",
        SecondaryActionText = "مشاهدهٔ سایت",
        SectionTitle = "بخش\u200Cهای در دسترس",
        EmptyStateText = "در حال حاضر بخش دیگری برای حساب شما فعال نیست."
    };
}
