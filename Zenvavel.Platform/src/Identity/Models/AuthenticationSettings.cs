/*
 * Form models for the external-login settings page, with one row per provider scheme and site-wide
 * options for linking, registration and the default role. Properties marked BindNever and
 * ValidateNever are filled by the server for display and are ignored on a post. A submitted form
 * can therefore set only Scheme, Enabled, ClientId, NewClientSecret and the top-level options.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class ProviderSettingsRow
{
    public string Scheme { get; set; } = string.Empty;
    [Display(Name = "فعال")] public bool Enabled { get; set; }
    [StringLength(512), Display(Name = "Client ID")] public string? ClientId { get; set; }
    /// <summary>
    /// The stored secret is never part of this model; only a newly typed value and the HasSecret
    /// flag appear.
    /// </summary>
    [StringLength(512), DataType(DataType.Password), Display(Name = "Client Secret")] public string? NewClientSecret { get; set; }
    /// <summary>
    /// Descriptor is never bound, so after a post it stays null until the server assigns it again.
    /// </summary>
    [BindNever, ValidateNever] public ExternalLoginProviderDescriptor Descriptor { get; set; } = default!;
    [BindNever, ValidateNever] public bool HasSecret { get; set; }
    [BindNever, ValidateNever] public bool IsConfigured { get; set; }
    [BindNever, ValidateNever] public bool IsFromConfiguration { get; set; }
    [BindNever, ValidateNever] public string RedirectUri { get; set; } = string.Empty;
}

public sealed class AuthenticationSettingsModel
{
    /// <summary>
    /// A new model starts with linking, external registration and the profile banner all switched
    /// on.
    /// </summary>
    [Display(Name = "اتصال خودکار به حساب موجود در صورت تأیید ایمیل")] public bool LinkByVerifiedEmail { get; set; } = true;
    [Display(Name = "اجازهٔ ثبت‌نام حساب جدید با درگاه‌های خارجی")] public bool AllowExternalRegistration { get; set; } = true;
    [StringLength(1024), Display(Name = "دامنه‌های ایمیل مجاز")] public string? AllowedEmailDomains { get; set; }
    [StringLength(256), Display(Name = "نقش پیش‌فرض کاربران تازه‌ثبت‌نام‌شده")] public string? NewMemberRoleName { get; set; }
    [Display(Name = "نمایش یادآور تکمیل پروفایل در پنل کاربری")] public bool ShowProfileCompletionBanner { get; set; } = true;
    public List<ProviderSettingsRow> Providers { get; set; } = [];
    /// <summary>
    /// AvailableRoles is not bound, so it is empty after a post and must be filled again before the
    /// form is shown.
    /// </summary>
    [BindNever, ValidateNever] public IReadOnlyList<string> AvailableRoles { get; set; } = [];
}
