using System.Collections.Generic;
using System.Linq;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms.Models;

// ViewModels for the SMS plugin's Admin UI.

/// <summary>A provider registration as shown in the list.</summary>
public sealed record SmsProviderListItem
{
    public required System.Guid Id { get; init; }

    public required string Name { get; init; }

    public required string ProviderId { get; init; }

    /// <summary>Display title of the plugin implementing the provider kind.</summary>
    public required string ProviderTitle { get; init; }

    public required string ProviderIcon { get; init; }

    /// <summary>False when the providing plugin is not installed (orphaned row).</summary>
    public required bool IsInstalled { get; init; }

    public bool IsEnabled { get; init; }

    public bool IsDefault { get; init; }

    public int Priority { get; init; }

    /// <summary>0 = unlimited.</summary>
    public int DailyLimit { get; init; }

    public int MappedTemplateCount { get; init; }

    public System.DateTimeOffset? LastTestUtc { get; init; }

    public bool? LastTestSucceeded { get; init; }

    public string? LastTestError { get; init; }

    public decimal? LastCredit { get; init; }

    public System.DateTimeOffset? LastCreditUtc { get; init; }

    public bool SupportsCredit { get; init; }
}

public sealed record SmsProviderListViewModel
{
    public required IReadOnlyList<SmsProviderListItem> Gateways { get; init; }

    /// <summary>All provider kinds from installed plugins, for "add gateway" pickers.</summary>
    public required IReadOnlyList<SmsProviderDescriptor> Available { get; init; }
}

/// <summary>
/// The descriptor drives which fields are rendered, while Values and SecretsPresent hold only what
/// is stored for this gateway.
/// </summary>
public sealed record SmsProviderEditViewModel
{
    /// <summary>Null when adding a new gateway.</summary>
    public System.Guid? Id { get; init; }

    /// <summary>Empty when adding: the auto-generated display name hasn't been computed
    /// yet (it depends on Value("label")).</summary>
    public string Name { get; init; } = string.Empty;

    public required SmsProviderDescriptor Provider { get; init; }

    /// <summary>
    /// Initial values for a new gateway: enabled, not default, priority 100, and DailyLimit 0.
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    public bool IsDefault { get; init; }

    public int Priority { get; init; } = 100;

    public int DailyLimit { get; init; }

    /// <summary>Current non-secret values, keyed by SmsProviderField.Key (falls back to the
    /// field's DefaultValue in the view when absent).</summary>
    public required IReadOnlyDictionary<string, string> Values { get; init; }

    /// <summary>Keys of Secret fields for which a value is already stored. Such fields are
    /// rendered blank and left untouched unless re-typed ("configured" indicator).</summary>
    public required IReadOnlySet<string> SecretsPresent { get; init; }

    /// <summary>
    /// Derived from Id alone, so a model built without an Id is always treated as an add, even if
    /// Name or Values are filled in.
    /// </summary>
    public bool IsNew => Id is null;

    /// <summary>
    /// Returns null when the key has no stored value, so the view can tell "absent" apart from a
    /// stored empty string and fall back to the field's DefaultValue.
    /// </summary>
    public string? Value(string key) => Values.GetValueOrDefault(key);

    /// <summary>
    /// True only means a secret is stored for this key; the value itself is never carried in this
    /// model, so a blank secret input must not be read as clearing it.
    /// </summary>
    public bool HasSecret(string key) => SecretsPresent.Contains(key);

    /// <summary>Fields grouped by <see cref="SmsProviderField.Group"/> (ungrouped fields under an
    /// empty key); groups holding non-advanced fields come before those holding only advanced ones.</summary>
    public IEnumerable<System.Linq.IGrouping<string, SmsProviderField>> Groups()
        => Provider.Fields
            .OrderBy(field => field.Advanced)
            .GroupBy(field => field.Group ?? string.Empty);
}

public sealed record SmsSendTemplateOption
{
    public required SmsTemplateDescriptor Descriptor { get; init; }

    /// <summary>
    /// Required so every option states explicitly whether its template can be sent now.
    /// </summary>
    public required bool IsReady { get; init; }
}
