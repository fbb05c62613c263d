/*
 * Holds an SMS campaign's message counts by status and derives a finished count, a completion
 * percentage and whether the campaign is still active.
 */
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

public sealed record SmsCampaignProgress(
    Guid Id,
    SmsCampaignStatus Status,
    int Total,
    int Pending,
    int Sent,
    int Delivered,
    int Failed,
    int Canceled)
{
    public int Finished => Sent + Delivered + Failed + Canceled;
    /// <summary>
    /// A campaign with zero messages reports 100; otherwise, for example, 1 finished of 3 gives 33.
    /// </summary>
    public int Percent => Total == 0 ? 100 : (int)Math.Round(Finished * 100d / Total);
    public bool IsRunning => Status is SmsCampaignStatus.Preparing or SmsCampaignStatus.Queued
                              or SmsCampaignStatus.Running;
}
