/*
 * Holds the comment and feed settings for posts, stored under the "platform.posts.discussion" key
 * with owner "platform" and version 1. Numeric and text limits come from data annotations, and the
 * defaults apply until saved values replace them.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Posts.Settings;

public sealed class PostDiscussionSettings : ISettings
{
    public static string SettingsKey => "platform.posts.discussion";
    public static string Owner => "platform";
    public static int Version => 1;

    [Display(Name = "فعال بودن دیدگاه‌ها")]
    public bool CommentsEnabled { get; set; } = true;

    [Display(Name = "اجازه دیدگاه مهمان")]
    public bool AllowGuestComments { get; set; } = true;

    [Display(Name = "نام و ایمیل مهمان الزامی باشد")]
    public bool RequireGuestIdentity { get; set; } = true;

    [Display(Name = "دیدگاه‌ها نیازمند تأیید باشند")]
    public bool RequireModeration { get; set; } = true;

    [Display(Name = "تأیید خودکار نویسنده‌ای که قبلاً تأیید شده")]
    public bool AutoApproveKnownAuthors { get; set; } = true;

    /// <summary>
    /// Allowed ranges: reply depth 1 to 10, page size 5 to 100, and 0 to 20 links before a comment
    /// is treated as spam.
    /// </summary>
    [Range(1, 10), Display(Name = "عمق پاسخ‌ها")]
    public int ThreadDepth { get; set; } = 5;

    [Range(5, 100), Display(Name = "تعداد دیدگاه در هر صفحه")]
    public int PageSize { get; set; } = 20;

    [Range(0, 20), Display(Name = "حداکثر پیوند پیش از ارسال به جفنگ")]
    public int MaxLinksBeforeSpam { get; set; } = 3;

    /// <summary>
    /// The default of 0 leaves comments open with no time limit, as the display label states. The
    /// allowed range runs up to 3650 days.
    /// </summary>
    [Range(0, 3650), Display(Name = "بستن خودکار دیدگاه پس از چند روز (صفر یعنی هرگز)")]
    public int CloseCommentsAfterDays { get; set; }

    [StringLength(4000), Display(Name = "واژه‌های مسدود (هر خط یک مورد)")]
    public string? BlockedTerms { get; set; }

    [Range(5, 100), Display(Name = "تعداد آیتم Feed")]
    public int FeedItemCount { get; set; } = 20;

    /// <summary>
    /// The regex accepts exactly "excerpt" or "full" and rejects any other value, including a
    /// different letter case.
    /// </summary>
    [RegularExpression("^(excerpt|full)$"), Display(Name = "محتوای Feed")]
    public string FeedContentMode { get; set; } = "excerpt";
}
