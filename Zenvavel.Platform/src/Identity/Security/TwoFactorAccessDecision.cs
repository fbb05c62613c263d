namespace Zenvavel.Platform.Features.Identity.Security;

/// <summary>
/// Whether one request may reach the administrative application, and (when not) why.
/// Decided once by <see cref="TwoFactorPanelAccessGate"/> and shared by both enforcement
/// points — the <see cref="TwoFactorRequiredFilter"/> action filter and the permission
/// check behind every <c>/Admin</c> action — so the policy lives in one place instead of
/// being restated by each.
/// </summary>
internal readonly record struct TwoFactorAccessDecision(TwoFactorAccessDenial Denial)
{
    /// <summary>The request passes. The only decision the permission check honors.</summary>
    public static TwoFactorAccessDecision Allowed => new(TwoFactorAccessDenial.None);

    /// <summary><c>true</c> when the decision carries no denial.</summary>
    public bool IsAllowed => Denial is TwoFactorAccessDenial.None;
}
