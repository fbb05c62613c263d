namespace Zenvavel.Platform.Features.Notifications;

using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Settings;

/// <summary>
/// The platform's email (SMTP) settings.
/// By design neither the password nor any provider value is hard-coded; everything goes through
/// the settings module and the admin panel.
/// </summary>
public sealed class EmailSettings : ISettings
{
    /// <summary>The secret key under which the SMTP password lives.</summary>
    public const string PasswordSecretKey = "Email:Password";

    /// <summary>
    /// Settings are stored platform-wide under this key; renaming it orphans saved values.
    /// </summary>
    public static string SettingsKey => "platform.email";

    public static SettingsScope Scope => SettingsScope.Global;

    [Display(Name = "میزبان SMTP")]
    [StringLength(256)]
    public string? Host { get; set; }

    [Display(Name = "پورت")]
    [Range(1, 65535)]
    public int Port { get; set; } = 587;

    [Display(Name = "استفاده از SSL")]
    public bool UseSsl { get; set; } = true;

    [Display(Name = "نام کاربری")]
    [StringLength(256)]
    public string? UserName { get; set; }

    [Display(Name = "آدرس فرستنده")]
    [EmailAddress]
    [StringLength(256)]
    public string? FromAddress { get; set; }

    [Display(Name = "نام فرستنده")]
    [StringLength(128)]
    public string? FromName { get; set; }

    /// <summary>
    /// Port, SSL and credentials are not checked here: a host and sender address alone count as
    /// configured.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(FromAddress);
}
