using Microsoft.AspNetCore.Mvc.Filters;

namespace Zenvavel.Platform.Features.Identity.Security;

/// <summary>
/// Marks a <see cref="PortalAreaAttribute"/> controller or an action as exempt
/// from the mandatory-two-factor gate: an administrator is signed in and holds
/// the area permission, but has no two-factor method configured, and reaching
/// the panel is what lets them configure one. Every other <c>/Panel</c> and
/// <c>/Admin</c> action still enforces the gate; only the two-factor self-service
/// pages should opt out.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public sealed class AllowWithoutTwoFactorAttribute : Attribute, IFilterMetadata;
