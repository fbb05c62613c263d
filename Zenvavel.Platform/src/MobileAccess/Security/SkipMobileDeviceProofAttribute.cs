namespace Zenvavel.Platform.Features.MobileAccess.Security;

/// <summary>
/// Marks an endpoint or a whole controller as exempt from the mobile device proof check.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class SkipMobileDeviceProofAttribute : Attribute
{
}
