using System.Security.Cryptography;
using System.Text;

using Microsoft.AspNetCore.Hosting;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using Microsoft.IdentityModel.Tokens;

namespace Zenvavel.Framework.Web.Api;

/// <summary>
/// The HMAC key API access and refresh tokens are signed with.
/// </summary>
/// <remarks>
/// The key is loaded once at startup — the API services are singletons. The status shown on the
/// settings screen tells the admin where it came from; it cannot be changed from the UI.
///
/// Rotating the key at runtime swaps the snapshot in one atomic assignment. Because the snapshot is
/// a single immutable field, a request that is mid-validation keeps the key it started with while
/// every new validation sees the new one — there is no window in which a half-rotated state exists.
/// Previously issued tokens stay valid until they expire or this process restarts: only the current
/// key is written down, so only the current key is all this host can honour.
/// </remarks>
public sealed class ApiSigningKey
{
    /// <summary>
    /// Volatile so a rotation on one thread is seen by reads on every other thread without a lock;
    /// readers take the whole snapshot at once.
    /// </summary>
    private volatile Snapshot _snapshot;

    private ApiSigningKey(SymmetricSecurityKey current, bool ephemeral)
    {
        // A freshly loaded key has no predecessor and no rotation time, so validation starts with
        // exactly one key.
        _snapshot = new Snapshot(current, null, ephemeral, null);
    }

    public SymmetricSecurityKey SecurityKey => _snapshot.Current;
    public bool IsEphemeral => _snapshot.IsEphemeral;
    public DateTimeOffset? RotatedOnUtc => _snapshot.RotatedOnUtc;
    public bool AcceptsPreviousKey => _snapshot.Previous is not null;

    /// <summary>
    /// Hand this to token validation rather than SecurityKey, so tokens signed by the key replaced
    /// in the last rotation still pass.
    /// </summary>
    public IEnumerable<SecurityKey> ValidationKeys => _snapshot.ValidationKeys;

    internal void Rotate(string secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);

        // A single field swap: anything already past signature validation is unaffected, and
        // everything arriving from now on is judged against the new key and the one it replaced.
        var previous = _snapshot;
        // Only the immediately replaced key is kept: a second rotation drops the key from two
        // rotations ago. A rotated key is never ephemeral, since the caller persists it first.
        _snapshot = new Snapshot(BuildKey(secret), previous.Current, false, DateTimeOffset.UtcNow);
    }

    public static ApiSigningKey Resolve(IConfiguration configuration, IWebHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);

        // Configuration wins over everything; a blank or whitespace value counts as unset and
        // falls through to a random key.
        var secret = configuration["Zenvavel:Secrets:Api:SigningKey"];
        if (!string.IsNullOrWhiteSpace(secret))
        {
            return new ApiSigningKey(BuildKey(secret), false);
        }

        if (!environment.IsDevelopment())
        {
            // The interactive generate-and-save flow lives on the host's own settings screen. Until
            // the admin has used it — or set the secret through environment configuration — an API
            // deployment runs on a key that will not survive a restart. Say so once at startup,
            // where it is unmissable, rather than letting it surface as randomly invalidated tokens.
            Console.Error.WriteLine(
                "[Zenvavel.Api] WARNING: no 'Zenvavel:Secrets:Api:SigningKey' configured — using an " +
                "ephemeral signing key. Tokens will not survive a restart or validate across nodes. " +
                "Generate one from the API settings screen, or configure the secret.");
        }

        // 64 random bytes, never written anywhere, so every restart invalidates all tokens and
        // each node gets a different key.
        var key = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(64));
        return new ApiSigningKey(key, true);
    }

    /// <summary>
    /// 64 random bytes encode to an 88-character Base64 string, well past the 32-byte threshold in
    /// BuildKey, so it is used as-is.
    /// </summary>
    internal static string GenerateSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));

    private static SymmetricSecurityKey BuildKey(string secret)
    {
        var keyBytes = Encoding.UTF8.GetBytes(secret);
        // Secrets shorter than 32 UTF-8 bytes are stretched to 32 through SHA-256 so HMAC-SHA256
        // gets a full-length key; e.g. a 10-character ASCII secret becomes a 32-byte hash, while a
        // 40-byte one is used unchanged.
        return new SymmetricSecurityKey(keyBytes.Length >= 32 ? keyBytes : SHA256.HashData(keyBytes));
    }

    /// <summary>
    /// One immutable view of the key material, swapped as a whole on rotation so a request never
    /// sees the current key together with a different request's previous key.
    /// </summary>
    private sealed record Snapshot(
        SymmetricSecurityKey Current,
        SymmetricSecurityKey? Previous,
        bool IsEphemeral,
        DateTimeOffset? RotatedOnUtc)
    {
        /// <summary>
        /// Computed once at construction, so every validation of this snapshot sees the same array,
        /// current key first.
        /// </summary>
        public SecurityKey[] ValidationKeys { get; } = Previous is null ? [Current] : [Current, Previous];
    }
}
