namespace Zenvavel.Framework.Core.Surface;

/// <summary>The deployment's surface choice and what it turns on.</summary>
public sealed class SiteSurfacePolicy
{
    /// <summary>Every surface on; used when the policy cannot be read.</summary>
    public static SiteSurfacePolicy Allow { get; } = new();

    public SiteSurfaceMode Mode { get; init; } = SiteSurfaceMode.Both;

    /// <summary>Whether the site root sends visitors to the panel.</summary>
    public bool RedirectRootToPanel { get; init; } = true;

    public bool IsPublicSiteEnabled => Mode == SiteSurfaceMode.Both;

    public bool ArePanelsEnabled => Mode == SiteSurfaceMode.Both;

    /// <summary>
    /// Whether the API is the only surface left, so it must stay reachable (its recovery paths
    /// open, and it may not be switched off).
    /// </summary>
    public bool IsRecoveryRequired => Mode == SiteSurfaceMode.HeadlessOnly;
}
