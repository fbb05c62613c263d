namespace Zenvavel.Framework.Core.Settings;

/// <summary>An account's authenticator-app state.</summary>
public sealed record TotpAccountStatus(
    bool IsEnabled,
    DateTimeOffset? EnabledOnUtc,
    bool HasPendingEnrollment,
    DateTimeOffset? PendingExpiresOnUtc,
    int UnusedRecoveryCodes,
    DateTimeOffset? LockedUntilUtc);
