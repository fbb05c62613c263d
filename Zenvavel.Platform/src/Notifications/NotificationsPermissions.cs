namespace Zenvavel.Platform.Features.Notifications;

/// <summary>Permission keys contributed by the notifications feature folder.</summary>
public static class NotificationsPermissions
{
    /// <summary>Permission category for notification settings.</summary>
    public const string Category = "Notifications";

    /// <summary>SMTP settings and test email delivery.</summary>
    public const string Manage = "admin.notifications.manage";

    // Separate keys because broadening what an outbound email means is not the same
    // as being allowed to configure the mail server that sends it.
    public const string MobileView = "admin.mobile.settings.email.view";
    /// <summary>
    /// Test is its own key, so a user can be allowed to send a test message without being able to
    /// change the mail settings.
    /// </summary>
    public const string MobileManage = "admin.mobile.settings.email.manage";
    public const string MobileTest = "admin.mobile.settings.email.test";
}
