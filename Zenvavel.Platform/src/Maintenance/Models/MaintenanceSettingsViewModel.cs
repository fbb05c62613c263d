/*
 * Carries the admin maintenance settings form between the page and the server. Bindable properties
 * are checked by their data annotations during model binding. Those marked BindNever and
 * ValidateNever are filled in by the server for display only. List-like settings, such as exempt
 * IPs, paths, user names, roles, user agents and links, each travel as a single string, so no
 * per-item validation happens here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Core.Maintenance;

namespace Zenvavel.Platform.Features.Maintenance.Models
{
    public sealed class MaintenanceSettingsViewModel
    {
        [Display(Name = "نمایش شمارش معکوس تا پایان")] public bool ShowCountdown { get; set; } = true;
        [Display(Name = "وضعیت سایت")] public MaintenanceMode Mode { get; set; }
        /// <summary>
        /// Kept as a string, so the datetime-local value reaches the server unparsed, and no
        /// attribute here checks its format.
        /// </summary>
        [Display(Name = "شروع از")] public string StartsAtLocal { get; set; }   // a <input type="datetime-local"> value
        [Display(Name = "پایان در")] public string EndsAtLocal { get; set; }
        [Display(Name = "عنوان صفحه"), StringLength(120)] public string Title { get; set; }
        [Display(Name = "تیتر اصلی"), StringLength(200)] public string Headline { get; set; }
        [Display(Name = "متن صفحه"), StringLength(4000)] public string MessageHtml { get; set; }
        [Display(Name = "نشان (لوگو)"), StringLength(400)] public string LogoUrl { get; set; }
        [Display(Name = "تصویر پس‌زمینه"), StringLength(400)] public string BackgroundImageUrl { get; set; }
        /// <summary>
        /// Both attributes apply: an address over 200 characters fails even when it is well formed.
        /// </summary>
        [Display(Name = "ایمیل تماس"), StringLength(200), EmailAddress(ErrorMessage = "نشانی ایمیل معتبر نیست.")] public string ContactEmail { get; set; }
        [Display(Name = "شمارهٔ تماس"), StringLength(40)] public string ContactPhone { get; set; }
        [Display(Name = "پیوندها")] public string LinksText { get; set; }
        [Display(Name = "CSS اختصاصی")] public string CustomCss {
            get;
            set;
        }
        [Display(Name = "یادداشت پایین صفحه"), StringLength(300)] public string FooterNote { get; set; }
        [Display(Name = "نشانی‌های IP استثنا")] public string AllowedIpsText { get; set; }
        [Display(Name = "مسیرهای استثنا")] public string AllowedPathsText { get; set; }
        [Display(Name = "کاربران استثنا")] public string AllowedUserNamesText { get; set; }
        [Display(Name = "نقش‌های استثنا")] public string AllowedRolesText { get; set; }
        [Display(Name = "پایشگرها (User-Agent)")] public string AllowedUserAgentsText {
            get;
            set;
        }

        // Display-only values: never bound from the posted form, never validated.
        [BindNever, ValidateNever] public string CurrentIp { get; set; }
        [BindNever, ValidateNever] public string BypassUrl { get; set; }
        [BindNever, ValidateNever] public MaintenanceMode EffectiveMode {
            get;
            set;
        }
        [BindNever, ValidateNever] public bool IsScheduledAhead {
            get;
            set;
        }
        [BindNever, ValidateNever] public string LastChangedBy {
            get;
            set;
        }
        [BindNever, ValidateNever] public string LastChangedAtDisplay {
            get;
            set;
        }
        /// <summary>
        /// Accepts 30 seconds up to 86400 (one day). The default 3600 is one hour, and a posted 20
        /// is rejected with the message above.
        /// </summary>
        [Range(30, 86400, ErrorMessage = "بازهٔ تلاش دوباره باید بین ۳۰ تا ۸۶۴۰۰ ثانیه باشد.")] [Display(Name = "بازهٔ تلاش دوباره (ثانیه)")] public int RetryAfterSeconds { get; set; } = 3600;
        [Display(Name = "دسترسی دارندگان مجوز عبور")] public bool AllowBypassPermission { get; set; } = true;
        [Display(Name = "فعال‌بودن لینک پیش‌نمایش")] public bool BypassLinkEnabled { get; set; } = true;
        /// <summary>
        /// The pattern alone already caps the length at 40, so StringLength repeats the same limit.
        /// A value such as "my key" fails because of the space, while "my-key_2" passes.
        /// </summary>
        [Display(Name = "کلید لینک پیش‌نمایش"), StringLength(40), RegularExpression("^[A-Za-z0-9_-]{1,40}$", ErrorMessage = "کلید پیش‌نمایش فقط می‌تواند حرف، رقم، خط تیره و زیرخط باشد.")] public string BypassQueryKey { get; set; } = "preview";
        /// <summary>
        /// Both lists start as empty arrays, so the view can enumerate them even when the server
        /// assigns nothing.
        /// </summary>
        [BindNever, ValidateNever] public IReadOnlyList<string> KnownRoles { get; set; } = Array.Empty<string>();
        [BindNever, ValidateNever] public IReadOnlyList<string> BypassProviders { get; set; } = Array.Empty<string>();
    }
}
