namespace Zenvavel.Platform.Features.Sms;

/// <summary>Permission keys contributed by the SMS feature folder.</summary>
public static class SmsPermissions
{
    /// <summary>Permission category for SMS administration.</summary>
    public const string Category = "Sms";

    /// <summary>Reading message history, templates, and providers.</summary>
    public const string View = "sms.view";

    /// <summary>Sending panel messages, including campaigns.</summary>
    public const string Send = "sms.send";

    /// <summary>
    /// Each administrative area has its own key, so a role can hold one, such as providers, without
    /// the others.
    /// </summary>
    public const string ManageTemplates = "sms.templates.manage";
    public const string ManageProviders = "sms.providers.manage";
    public const string ManageSettings = "sms.settings.manage";
    public const string ManageBlocklist = "sms.blocklist.manage";

    // Text messages are the fallback of last resort, so administering *where* they go —
    // the provider, the numbering format, each recipient's preference — is separate from
    // reading who they went to.
    public const string MobileView = "admin.mobile.settings.sms.view";
    /// <summary>
    /// TestSend is separate from Manage, so sending a test message through the app needs its own
    /// grant.
    /// </summary>
    public const string MobileManage = "admin.mobile.settings.sms.manage";
    public const string MobileTestSend = "admin.mobile.settings.sms.test";
}
