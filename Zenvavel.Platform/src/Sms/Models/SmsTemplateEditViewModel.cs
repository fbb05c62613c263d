using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Models;

/// <summary>The full picture the template editor renders — one row per gateway.</summary>
public sealed record SmsTemplateEditViewModel
{
    /// <summary>The integration's own description of the template.</summary>
    public required SmsTemplateDescriptor Descriptor { get; init; }

    /// <summary>The gateways available, so a template can be bound to any of them.</summary>
    public required IReadOnlyList<SmsGatewayOption> Gateways { get; init; }

    /// <summary>Every mapping that already exists for this template.</summary>
    public required IReadOnlyList<SmsTemplateMappingItem> Mappings { get; init; }

    /// <summary>A "where do I find this?" hint per gateway provider, keyed by provider id.</summary>
    public required IReadOnlyDictionary<Guid, string> TemplateIdHelp { get; init; }

    /// <summary>The mapping for one gateway, or <see langword="null" /> when the template is not bound to it.</summary>
    public SmsTemplateMappingItem? For(Guid gatewayId) =>
        Mappings.FirstOrDefault(mapping => mapping.ProviderConfigId == gatewayId);
}
