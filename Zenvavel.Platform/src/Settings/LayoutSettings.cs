/*
 * Layout choices stored as one settings object under the key "platform.layout": optional ids for
 * the default header and footer parts, a front-page mode with the page id or list source key of up
 * to 64 characters that go with it, and the posts page id.
 */
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Settings;
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Settings
{
    public sealed class LayoutSettings : ISettings
    {
        public static string SettingsKey => "platform.layout";

        [Display(Name = "هدر پیش‌فرض سایت")]
        public Guid? HeaderPartId { get; set; }

        [Display(Name = "فوتر پیش‌فرض سایت")]
        public Guid? FooterPartId { get; set; }

        [Display(Name = "صفحه اصلی سایت")]
        public FrontPageMode FrontPageMode { get; set; }

        [Display(Name = "برگهٔ صفحه اصلی")]
        public Guid? FrontPageId { get; set; }

        [StringLength(64)]
        [Display(Name = "فهرست صفحه اصلی")]
        public string? FrontPageSourceKey { get; set; }

        [Display(Name = "صفحهٔ مطالب")]
        public Guid? PostsPageId { get; set; }
    }
}
