namespace Zenvavel.Framework.Core.Sms;

/// <summary>What an SMS gateway kind is, what it can do and which settings it takes.</summary>
public sealed record SmsProviderDescriptor
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public string? Description { get; init; }

    public string Icon { get; init; } = "bi-chat-square-text";

    public int Order { get; init; }

    public string? DocumentationUrl { get; init; }

    /// <summary>Tells an admin where the gateway's template id comes from.</summary>
    public string? TemplateIdHelp { get; init; }

    public SmsProviderCapabilities Capabilities { get; init; }

    public IReadOnlyList<SmsProviderField> Fields { get; init; } = [];

    /// <summary>Whether the gateway can do everything <paramref name="capability"/> names.</summary>
    public bool Supports(SmsProviderCapabilities capability) => (Capabilities & capability) == capability;
}

[Flags]
public enum SmsProviderCapabilities
{
    None = 0,
    SendTemplate = 1,
    SendText = 2,
    CreditLookup = 4,
    DeliveryStatus = 8,
    All = SendTemplate | SendText | CreditLookup | DeliveryStatus
}

/// <summary>One setting a gateway takes, rendered on its admin form.</summary>
public sealed record SmsProviderField
{
    public required string Key { get; init; }

    public required string Label { get; init; }

    public SmsProviderFieldType Type { get; init; } = SmsProviderFieldType.Text;

    public bool Required { get; init; }

    public string? Help { get; init; }

    public string? Placeholder { get; init; }

    public string? DefaultValue { get; init; }

    /// <summary>Shown folded away under the advanced settings.</summary>
    public bool Advanced { get; init; }

    /// <summary>The heading the field is shown under; <c>null</c> for none.</summary>
    public string? Group { get; init; }

    /// <summary>Stored protected and never shown again once saved.</summary>
    public bool Secret => Type == SmsProviderFieldType.Secret;
}

public enum SmsProviderFieldType
{
    Text = 0,
    Secret,
    Url,
    Number,
    Multiline,
    Checkbox
}
