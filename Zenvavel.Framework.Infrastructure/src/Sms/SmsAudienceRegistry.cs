#nullable enable
namespace Zenvavel.Framework.Infrastructure.Sms;

using Zenvavel.Framework.Core.Sms;

/// <summary>
/// Default <see cref="ISmsAudienceRegistry"/>: the aggregate of every registered
/// <see cref="ISmsAudienceProvider"/>. Each query fans out across the registered set.
/// </summary>
internal sealed class SmsAudienceRegistry : ISmsAudienceRegistry
{
    private readonly IReadOnlyList<ISmsAudienceProvider> _providers;

    public SmsAudienceRegistry(IEnumerable<ISmsAudienceProvider> providers)
    {
        // Copied once, in registration order, which decides which provider Find returns when
        // several handle a key.
        _providers = [.. providers];
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SmsAudienceSegment>> GetSegmentsAsync(CancellationToken cancellationToken = default)
    {
        var segments = new List<SmsAudienceSegment>();

        foreach (var provider in _providers)
        {
            // Providers are awaited in turn; one throwing fails the call.
            segments.AddRange(await provider.GetSegmentsAsync(cancellationToken).ConfigureAwait(false));
        }

        // Stable presentation order: group, then order, then title - regardless of the order the
        // providers happened to be asked in.
        return
        [
            .. segments
                .OrderBy(segment => segment.Group, StringComparer.Ordinal)
                .ThenBy(segment => segment.Order)
                .ThenBy(segment => segment.Title, StringComparer.Ordinal),
        ];
    }

    /// <inheritdoc />
    public ISmsAudienceProvider? Find(string segmentKey)
    {
        return string.IsNullOrWhiteSpace(segmentKey)
            ? null
            : _providers.FirstOrDefault(provider => provider.Handles(segmentKey));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SmsRecipientProfile>> SearchAsync(string term, int take = 20,
        CancellationToken cancellationToken = default)
    {
        // Each provider is asked only for what is still missing; the results are deduped on the user id
        // (one user matches once even when several providers return them) and capped at `take`.
        var found = new List<SmsRecipientProfile>();

        foreach (var provider in _providers)
        {
            // A take of zero or below asks no provider and returns empty.
            if (found.Count >= take)
            {
                break;
            }

            // Example: take 20 and a first provider returning 15 means the next is asked for 5.
            found.AddRange(await provider.SearchAsync(term, take - found.Count, cancellationToken).ConfigureAwait(false));
        }

        // DistinctBy keeps the earlier provider's profile; Take caps again in case a provider
        // returns more than asked.
        return [.. found.DistinctBy(profile => profile.UserId).Take(take)];
    }
}
