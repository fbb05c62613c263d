namespace Zenvavel.Framework.Core.Surface;

/// <summary>Which surfaces a deployment serves.</summary>
public enum SiteSurfaceMode
{
    /// <summary>The public site and the panels (and the API when it is enabled).</summary>
    Both,

    /// <summary>Only the API: no public site and no panels.</summary>
    HeadlessOnly,
}
