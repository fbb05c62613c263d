using System;
using System.Collections.Generic;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Models
{
    /// <summary>Model for a single campaign row on the list page.</summary>
    public sealed record SmsCampaignListItem
    {
        public required Guid Id { get; init; }
        public required string Name { get; init; }
        public required SmsCampaignMode Mode { get; init; }
        public required SmsCampaignStatus Status { get; init; }
        public string? TemplateCode { get; init; }
        public string? TemplateTitle { get; init; }
        public string? AudienceSummary { get; init; }
        /// <summary>
        /// Counts every recipient of the campaign, including those counted in RejectedCount.
        /// </summary>
        public required int TotalRecipients { get; init; }
        public required int RejectedCount { get; init; }
        public DateTimeOffset CreatedOnUtc { get; init; }
        /// <summary>
        /// Null when the campaign has no schedule time set.
        /// </summary>
        public DateTimeOffset? ScheduledForUtc { get; init; }
        /// <summary>
        /// Stays null while IsRunning is true or the campaign has not finished.
        /// </summary>
        public DateTimeOffset? CompletedOnUtc { get; init; }
        public string? ErrorMessage { get; init; }

        /// <summary>Whether the campaign is in a state where a worker can still act on it.</summary>
        public bool IsRunning => Status is SmsCampaignStatus.Preparing or SmsCampaignStatus.Queued
            or SmsCampaignStatus.Running;
    }

    /// <summary>Model for the send-campaigns list page.</summary>
    public sealed record SmsCampaignListModel
    {
        /// <summary>
        /// Rows are shown in list order; this model never sorts or filters them.
        /// </summary>
        public required IReadOnlyList<SmsCampaignListItem> Campaigns { get; init; }
        /// <summary>
        /// The list still renders when false.
        /// </summary>
        public bool CanSend { get; init; }
    }
}
