using Zenvavel.Framework.Core.Guides;

namespace Zenvavel.Framework.Web.Guides;

/// <summary>
/// Names the guide topic of a controller or action; the guide button on the page opens it. An
/// action's attribute wins over its controller's.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
public sealed class GuideAttribute(string key) : Attribute
{
    public string Key { get; } = key;

    /// <summary>Admin unless stated: most guided screens are admin screens.</summary>
    public GuideAudience Audience { get; set; } = GuideAudience.Admin;
}
