namespace Zenvavel.Framework.Web.Guides;

public sealed class GuideOptions
{
    /// <summary>
    /// Configuration section that binds to these options.
    /// </summary>
    public const string SectionName = "Zenvavel:Guides";

    /// <summary>Permission boundary for the administrator experience. Visitor access is public.</summary>
    public string AdminPermission { get; set; } = "admin.dashboard.access";
}
