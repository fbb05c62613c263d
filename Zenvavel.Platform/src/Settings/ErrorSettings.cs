using Zenvavel.Framework.Core.Errors;
using Zenvavel.Framework.Core.Settings;
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Settings
{
    /// <summary>
    /// Stored under the key below; renaming the key would orphan saved values.
    /// </summary>
    public sealed class ErrorSettings : ISettings
    {
        public static string SettingsKey => "platform.errors";

        /// <summary>عنوان صفحهٔ «پیدا نشد»</summary>
        [StringLength(120)]
        [Display(Name = "عنوان صفحهٔ «پیدا نشد»")]
        public string? NotFoundTitle { get; set; }

        /// <summary>متن صفحهٔ «پیدا نشد»</summary>
        [StringLength(400)]
        [Display(Name = "متن صفحهٔ «پیدا نشد»")]
        public string? NotFoundMessage { get; set; }

        /// <summary>نشانی صفحهٔ پشتیبانی</summary>
        [StringLength(400)]
        [Display(Name = "نشانی صفحهٔ پشتیبانی")]
        public string? SupportUrl { get; set; }

        /// <summary>پیام تماس یا پشتیبانی</summary>
        [StringLength(400)]
        [Display(Name = "پیام تماس یا پشتیبانی")]
        public string? SupportMessage { get; set; }

        /// <summary>ثبت خطاهای ۴xx در گزارش سامانه</summary>
        [Display(Name = "ثبت خطاهای ۴xx در گزارش سامانه")]
        public bool LogClientErrors { get; set; }

        /// <summary>نمایش جزئیات فنی خطا</summary>
        [Display(Name = "نمایش جزئیات فنی خطا")]
        public ErrorDetailVisibility DetailVisibility { get; set; } = ErrorDetailVisibility.AdminsOnly;

        /// <summary>نمایش جست‌وجو در صفحهٔ «پیدا نشد»</summary>
        [Display(Name = "نمایش جست‌وجو در صفحهٔ «پیدا نشد»")]
        public bool ShowSearchOnNotFound { get; set; } = true;
    }
}
