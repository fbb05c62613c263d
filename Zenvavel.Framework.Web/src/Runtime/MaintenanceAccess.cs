namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
/// The outcome of a maintenance check: whether the request may pass, and why.
/// </summary>
public readonly record struct MaintenanceAccess(bool IsAllowed, string Reason)
{
    /// <summary>No exemption applied; the request is held.</summary>
    public static readonly MaintenanceAccess Hold = new(false, "no-exemption");

    /// <summary>An exemption with the given reason.</summary>
    public static MaintenanceAccess Allow(string reason) => new(true, reason);
}
