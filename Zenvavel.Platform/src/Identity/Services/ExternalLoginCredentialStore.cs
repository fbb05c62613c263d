using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Text;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// One provider's credentials, normalised down to the two values that decide whether the
/// provider can be offered at all.
/// </summary>
/// <param name="Scheme">The provider scheme - the only key the rest of the pipeline uses.</param>
/// <param name="ClientId">The provider's client id.</param>
/// <param name="ClientSecret">The provider's client secret.</param>
/// <param name="Enabled">The owner's enable/disable toggle.</param>
/// <param name="FromConfiguration">
/// True when the values come from configuration rather than the database.
/// </param>
public sealed record ExternalLoginCredential(
    string Scheme,
    string ClientId,
    string ClientSecret,
    bool Enabled,
    bool FromConfiguration)
{
    /// <summary>True when the provider is enabled with both halves of its credentials present.</summary>
    public bool IsUsable =>
        Enabled && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);

    /// <summary>
    /// Replaces the record's generated ToString members so the client secret is masked as "***" in
    /// logs and debug output; an empty secret prints empty.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Scheme = ").Append(Scheme);
        builder.Append(", ClientId = ").Append(ClientId);
        builder.Append(", ClientSecret = ").Append(string.IsNullOrEmpty(ClientSecret) ? string.Empty : "***");
        builder.Append(", Enabled = ").Append(Enabled);
        builder.Append(", FromConfiguration = ").Append(FromConfiguration);
        builder.Append(", IsUsable = ").Append(IsUsable);
        return true;
    }
}

/// <summary>
/// Immutable view of every registered provider's credentials. Published whole by
/// <see cref="ExternalLoginCredentialCache"/>, so a reader holding a reference sees either the
/// state from before an admin save or the one from after it - never a partial mixture.
/// </summary>
public sealed class ExternalLoginCredentialSnapshot
{
    public ExternalLoginCredentialSnapshot(IReadOnlyCollection<ExternalLoginCredential> credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // ToFrozenDictionary throws on duplicate schemes, so a collection with the same scheme
        // twice cannot become a snapshot.
        ByScheme = credentials.ToFrozenDictionary(static credential => credential.Scheme, StringComparer.Ordinal);
    }

    /// <summary>A snapshot without any credentials, used until the first one is published.</summary>
    public static ExternalLoginCredentialSnapshot Empty { get; } = new([]);

    /// <summary>Case-sensitive dictionary keyed by scheme. The scheme is a fixed wire identifier.</summary>
    public FrozenDictionary<string, ExternalLoginCredential> ByScheme { get; }

    /// <summary>Returns <c>null</c> when there is no credential for <paramref name="scheme"/>.</summary>
    public ExternalLoginCredential? Find(string scheme) =>
        string.IsNullOrEmpty(scheme) ? null : ByScheme.GetValueOrDefault(scheme);
}

/// <summary>
/// Holds the current <see cref="ExternalLoginCredentialSnapshot"/>, so credentials are read when
/// they are needed rather than frozen at whatever was configured when the process booted.
/// </summary>
public sealed class ExternalLoginCredentialCache
{
    /// <summary>
    /// Volatile makes a published snapshot visible to other threads without locks; replacing the
    /// whole reference is what keeps readers from seeing a mix.
    /// </summary>
    private volatile ExternalLoginCredentialSnapshot _current = ExternalLoginCredentialSnapshot.Empty;

    /// <summary>The snapshot readers should prefer over configuration. Never null.</summary>
    public ExternalLoginCredentialSnapshot Current => _current;

    public void Set(ExternalLoginCredentialSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Set replaces the snapshot wholesale; callers must pass every provider, since any scheme
        // left out stops being found.
        _current = snapshot;
    }
}
