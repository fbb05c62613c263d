using System;
using System.Collections.Generic;
using System.Linq;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms.Models
{
    /// <summary>
    /// View model for the send-campaign page: template, gateway and audience-segment pickers,
    /// whether free-text sending is offered, and whether the test-mode banner is shown.
    /// </summary>
    public sealed record SmsSendPageModel
    {
        public required IReadOnlyList<SmsSendTemplateOption> Templates { get; init; }
        public required IReadOnlyList<SmsGatewayOption> Gateways { get; init; }

        /// <summary>Audience segments offered in the picker.</summary>
        public required IReadOnlyList<SmsAudienceSegment> Segments { get; init; }

        /// <summary>Whether the free-text (ad-hoc) mode is offered.</summary>
        public required bool AllowFreeText { get; init; }

        /// <summary>Whether the page shows the test-mode banner.</summary>
        public required bool TestMode { get; init; }

        /// <summary>
        /// IsEnabled and TestMode are separate flags, so the banner can show while sending is
        /// enabled.
        /// </summary>
        public required bool IsEnabled { get; init; }
        /// <summary>
        /// No check here ties MaxRecipients to BulkBatchSize.
        /// </summary>
        public required int MaxRecipients { get; init; }
        public required int BulkBatchSize { get; init; }

        /// <summary>Segments grouped by <see cref="SmsAudienceSegment.Group"/>.</summary>
        public IEnumerable<IGrouping<string, SmsAudienceSegment>> SegmentGroups() =>
            Segments.GroupBy(static segment => segment.Group);
    }

    /// <summary>One provider mapping, flattened for the template picker.</summary>
    public sealed record SmsTemplateMappingItem
    {
        public required Guid Id { get; init; }
        public required Guid ProviderConfigId { get; init; }
        public required string ProviderName { get; init; }
        public required string ProviderTemplateId { get; init; }
        public bool IsEnabled { get; init; }
        /// <summary>
        /// Nothing in this type stops more than one mapping from being preferred.
        /// </summary>
        public bool IsPreferred { get; init; }
        public string? SampleText { get; init; }
        public string? Note { get; init; }
    }
}
