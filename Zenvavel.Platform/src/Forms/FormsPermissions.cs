namespace Zenvavel.Platform.Features.Forms;

/// <summary>Permission keys contributed by the forms feature folder.</summary>
public static class FormsPermissions
{
    /// <summary>Permission category for form administration.</summary>
    public const string Category = "Content";

    /// <summary>View forms and locally stored entries.</summary>
    public const string View = "content.forms.view";

    /// <summary>Create, edit, activate, and deactivate forms.</summary>
    public const string Manage = "content.forms.manage";

    /// <summary>Open captured content and upload URLs plus submitter network details.</summary>
    public const string ViewSubmissions = "content.forms.submissions";
}
