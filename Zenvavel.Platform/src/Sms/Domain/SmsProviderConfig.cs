using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Sms.Domain;

/// <summary>
/// One configured SMS gateway. The chosen <see cref="ProviderId" /> selects the
/// gateway <em>type</em>; <see cref="SettingsJson" /> holds that type's own
/// settings (the <c>ISmsSettings</c> object serialised), so this table never needs a
/// column per provider.
/// </summary>
[AuditedEntity]
public sealed class SmsProviderConfig : Entity, IAuditable, ISoftDelete
{
    /// <summary>The admin's operating label for this gateway.</summary>
    public required string Name { get; set; }

    /// <summary>
    /// The gateway type — the constant is <c>ISmsProvider.ProviderId</c> of the registered
    /// provider.
    /// </summary>
    public required string ProviderId { get; set; }

    /// <summary>Whether this gateway may be picked as a default.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>The gateway type's own settings, serialised. Written only through settings services.</summary>
    public string SettingsJson { get; set; } = "{}";

    /// <summary>Whether this is the gateway used when a send does not name one.</summary>
    public bool IsDefault { get; set; }

    /// <summary>Lower sorts first when the default has to be chosen among enabled ones.</summary>
    public int Priority { get; set; } = 100;

    /// <summary>A soft per-day ceiling (0 = unlimited).</summary>
    public int DailyLimit { get; set; }

    /// <summary>When the last connectivity test ran.</summary>
    public DateTimeOffset? LastTestUtc { get; set; }

    /// <summary><see langword="true" /> = the last test authenticated; <see langword="null" /> = never tested.</summary>
    public bool? LastTestSucceeded { get; set; }

    /// <summary>The last test's failure message, when it failed.</summary>
    public string? LastTestError { get; set; }

    /// <summary>The last reported balance.</summary>
    public decimal? LastCredit { get; set; }

    /// <summary>When the balance was read.</summary>
    public DateTimeOffset? LastCreditUtc { get; set; }

    /// <inheritdoc />
    public DateTimeOffset CreatedOnUtc { get; set; }

    /// <inheritdoc />
    public Guid? CreatedById { get; set; }

    /// <inheritdoc />
    public DateTimeOffset? ModifiedOnUtc { get; set; }

    /// <inheritdoc />
    public Guid? ModifiedById { get; set; }

    /// <inheritdoc />
    public bool IsDeleted { get; set; }

    /// <inheritdoc />
    public DateTimeOffset? DeletedOnUtc { get; set; }
}
