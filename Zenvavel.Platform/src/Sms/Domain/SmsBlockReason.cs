namespace Zenvavel.Platform.Features.Sms.Domain;

/// <summary>Why a number is on the block list.</summary>
public enum SmsBlockReason
{
    /// <summary>The recipient replied to opt out.</summary>
    OptedOut = 0,

    /// <summary>An operator blocked the number directly.</summary>
    Blocked = 1,

    /// <summary>The gateway reported it filtered or undeliverable.</summary>
    GatewayBlacklisted = 2,
}
