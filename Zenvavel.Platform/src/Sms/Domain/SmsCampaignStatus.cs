namespace Zenvavel.Platform.Features.Sms.Domain;

/// <summary>Lifecycle of a campaign and of a campaign member.</summary>
public enum SmsCampaignStatus
{
    /// <summary>Validated and building its message list.</summary>
    Preparing = 0,

    /// <summary>Messages are queued and not yet sending.</summary>
    Queued = 1,

    /// <summary>At least one message has been handed to a provider.</summary>
    Running = 2,

    /// <summary>Every recipient has a terminal outcome.</summary>
    Completed = 3,

    /// <summary>An operator stopped it before everything sent.</summary>
    Canceled = 4,

    /// <summary>Preparation failed and no message was queued.</summary>
    Failed = 5,
}
