/*
 * Declares immutable records: one holding a provider configuration's settings and string key-value
 * values, and two holding recipient rows with parameter values alongside lists of column and
 * ignored names.
 */
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms.Services;

public sealed record SmsProviderConfigInput
{
    public Guid? Id { get; init; }
    public required string Name { get; init; }
    public required string ProviderId { get; init; }
    /// <summary>
    /// Unless an initializer sets them, IsEnabled starts true and Priority starts at 100.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public bool IsDefault { get; init; }
    public int Priority { get; init; } = 100;
    public int DailyLimit { get; init; }
    /// <summary>
    /// Name, ProviderId and Values are required, so each initializer must set them.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Values { get; init; }
}
public sealed record SmsFileRecipient(string Recipient, IReadOnlyList<SmsParameterValue> Parameters);
public sealed record SmsRecipientFile(IReadOnlyList<SmsFileRecipient> Rows, IReadOnlyList<string> Columns, IReadOnlyList<string> Ignored);
