namespace Zenvavel.Framework.Core.Settings;

/// <summary>Whether the canonical host carries the <c>www.</c> prefix.</summary>
public enum WwwPreference
{
    /// <summary>Requests keep the host they came in on.</summary>
    None,

    /// <summary>Requests are redirected to the host with <c>www.</c>.</summary>
    WithWww,

    /// <summary>Requests are redirected to the host without <c>www.</c>.</summary>
    WithoutWww
}
