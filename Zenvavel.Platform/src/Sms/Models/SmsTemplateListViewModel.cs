using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Models;

/// <summary>One template and how it is bound — read-only overview for the list.</summary>
public sealed record SmsTemplateListItem
{
    /// <summary>The integration's own description of the template.</summary>
    public required SmsTemplateDescriptor Descriptor { get; init; }

    /// <summary>The gateways this template can be sent through, in priority order.</summary>
    public required IReadOnlyList<SmsTemplateMappingItem> Mappings { get; init; }

    /// <summary>
    /// Whether the template can actually be sent — i.e. it is bound to at least one
    /// <em>enabled</em> gateway. A template without a mapping is silently skipped at
    /// send time, which is the single most common reason a sending feature appears
    /// broken, so the list makes it visible.
    /// </summary>
    public bool IsReady => Mappings.Any(mapping => mapping.IsEnabled);
}

/// <summary>The full picture the SMS template listing page renders.</summary>
public sealed record SmsTemplateListViewModel
{
    /// <summary>Every registered template, already ordered for display.</summary>
    public required IReadOnlyList<SmsTemplateListItem> Templates { get; init; }

    /// <summary>The gateways available, for the column headers.</summary>
    public required IReadOnlyList<SmsGatewayOption> Gateways { get; init; }

    /// <summary>Templates grouped by <see cref="SmsTemplateDescriptor.Category" />.</summary>
    public IEnumerable<IGrouping<string, SmsTemplateListItem>> ByCategory() =>
        Templates.GroupBy(template => template.Descriptor.Category);

    /// <summary>How many templates are ready to send.</summary>
    public int ReadyCount => Templates.Count(template => template.IsReady);
}

/// <summary>A gateway, reduced to what the template UI needs.</summary>
public sealed record SmsGatewayOption(Guid Id, string Name, string ProviderTitle, bool IsEnabled, bool IsDefault);
