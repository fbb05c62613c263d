namespace Zenvavel.Platform.Features.Surface;

/// <summary>Permission keys contributed by the Surface feature folder.</summary>
/// <remarks>The microsurface exposes a *read* contract over a declared allowlist, so the grant covers configuring the contract, not reading it. Exposure is a second, deliberate step on each resource.</remarks>
public static class SurfacePermissions
{
    /// <summary>Permission category for Surface.</summary>
    public const string Category = "API و سرویس‌ها";

    /// <summary>Grants administrative access to the Surface aggregate.</summary>
    public const string Manage = "admin.surface.manage";
}
