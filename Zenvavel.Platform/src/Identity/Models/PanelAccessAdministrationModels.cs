namespace Zenvavel.Platform.Features.Identity.Models;

/// <summary>
/// نقش قابل انتخاب در صفحه اختصاصی سطوح دسترس.
/// </summary>
public sealed record PanelAccessRoleOption(
    Guid Id,
    string Name,
    bool IsSuperAdmin);

/// <summary>
/// پنل قابل انتخاب در صفحه اختصاصی سطوح دسترس.
/// </summary>
public sealed record PanelAccessPanelOption(
    string Id,
    string DisplayName);

/// <summary>
/// عملیات داخلی قابل کنترل برای یک گزینه منو.
/// </summary>
public sealed record PanelAccessAction(
    string Id,
    string Label,
    string Permission,
    bool Granted);

/// <summary>
/// درخت دیداری منو که برای نمایش در صفحه سطوح دسترس ساخته می‌شود.
/// </summary>
public sealed record PanelAccessNode(
    string Id,
    string Label,
    string? Icon,
    string Url,
    string ViewPermission,
    bool ViewGranted,
    IReadOnlyList<PanelAccessAction> Actions,
    IReadOnlyList<PanelAccessNode> Children,
    int Depth);

/// <summary>
/// مدل کامل تخصیص سطوح دسترس یک نقش.
/// </summary>
public sealed class RolePanelAccessModel
{
    public Guid RoleId { get; init; }

    public string RoleName { get; init; } = string.Empty;

    public bool RoleIsSuperAdmin { get; init; }

    /// <summary>
    /// پنلی که در این فرم تخصیص داده می‌شود.
    /// </summary>
    public string PanelId { get; init; } = "admin";

    public string PanelDisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Roles and Panels fill the selectors; each defaults to an empty array so views never meet
    /// null.
    /// </summary>
    public IReadOnlyList<PanelAccessRoleOption> Roles { get; init; }
        = Array.Empty<PanelAccessRoleOption>();

    public IReadOnlyList<PanelAccessPanelOption> Panels { get; init; }
        = Array.Empty<PanelAccessPanelOption>();

    public IReadOnlyList<PanelAccessNode> Items { get; init; }
        = Array.Empty<PanelAccessNode>();

    /// <summary>
    /// True when the chosen panel has at least one menu node for this role; an empty panel leaves
    /// the tree with nothing to show.
    /// </summary>
    public bool HasItems => Items.Count > 0;
}
