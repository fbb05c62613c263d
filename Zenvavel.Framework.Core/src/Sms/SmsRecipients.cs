namespace Zenvavel.Framework.Core.Sms;

/// <summary>A user as a message recipient.</summary>
public sealed record SmsRecipientProfile(
    Guid UserId,
    string DisplayName,
    string? PhoneNumber,
    bool IsPhoneConfirmed,
    bool IsActive);

/// <summary>Looks up the users messages are sent to.</summary>
public interface ISmsRecipientDirectory
{
    Task<SmsRecipientProfile?> FindAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>The profiles of those users that exist, keyed by user id.</summary>
    Task<IReadOnlyDictionary<Guid, SmsRecipientProfile>> FindManyAsync(IReadOnlyCollection<Guid> userIds,
        CancellationToken cancellationToken = default);
}

/// <summary>A group of users a campaign can be sent to, e.g. the members of a role.</summary>
public sealed record SmsAudienceSegment(string Key, string Title)
{
    public string? Description { get; init; }

    /// <summary>The heading the segment is listed under; empty for none.</summary>
    public string Group { get; init; } = string.Empty;

    public int Order { get; init; }
}

/// <summary>Contributes audience segments and resolves their members.</summary>
public interface ISmsAudienceProvider
{
    Task<IReadOnlyList<SmsAudienceSegment>> GetSegmentsAsync(CancellationToken cancellationToken = default);

    bool Handles(string segmentKey);

    Task<int> CountAsync(string segmentKey, CancellationToken cancellationToken = default);

    /// <summary>Streams the members of a segment.</summary>
    IAsyncEnumerable<SmsRecipientProfile> ResolveAsync(string segmentKey, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SmsRecipientProfile>> SearchAsync(string term, int take = 20, CancellationToken cancellationToken = default);
}

/// <summary>Every audience provider together.</summary>
public interface ISmsAudienceRegistry
{
    Task<IReadOnlyList<SmsAudienceSegment>> GetSegmentsAsync(CancellationToken cancellationToken = default);

    /// <summary>The provider that handles <paramref name="segmentKey"/>; <c>null</c> when none does.</summary>
    ISmsAudienceProvider? Find(string segmentKey);

    Task<IReadOnlyList<SmsRecipientProfile>> SearchAsync(string term, int take = 20, CancellationToken cancellationToken = default);
}
