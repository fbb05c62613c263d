/*
 * Immutable records that compose response data: a pairing result bundles a device, an account and
 * an ApiTokenResult, while a session holds only device and account.
 */
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Platform.Features.MobileAccess.Api;

/// <summary>
/// LastSeenOnUtc is nullable, so a device may carry no time.
/// </summary>
public sealed record MobileDeviceModel(Guid Id, string Name, string KeyThumbprint, string Platform, DateTimeOffset? LastSeenOnUtc);

public sealed record MobileAccountModel(Guid Id, string UserName, string DisplayName, string Email);

public sealed record MobilePairResult(MobileDeviceModel Device, MobileAccountModel Account, ApiTokenResult Token);

public sealed record MobileSessionModel(MobileDeviceModel Device, MobileAccountModel Account);
