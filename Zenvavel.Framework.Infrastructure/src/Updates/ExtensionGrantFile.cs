using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Owner-signed extension grants stored in a local file. Every grant read
/// from the file is verified against the pinned update trust anchor, so the
/// file carries no secret of its own and cannot fabricate a grant without
/// the owner key.
/// </summary>
public static class ExtensionGrantFile
{
    /// <summary>
    /// Documents must carry this exact purpose (ordinal comparison), so a document signed with the
    /// same key for another use is rejected.
    /// </summary>
    public const string Purpose = "zenvavel-extension-grant-v1";

    /// <summary>Hard cap: only this many grants are read from the file.</summary>
    public const int MaxGrants = 500;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null members are left out
    /// when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string PathFor(string contentRoot) =>
        Path.Combine(contentRoot, "App_Data", ".ph-grants");

    /// <summary>Reads and verifies the stored grants. A missing or unreadable
    /// file is an empty list (fail-closed is absence, not a crash).</summary>
    public static IReadOnlyList<StoredExtensionGrant> Read(
        string contentRoot,
        Guid siteId,
        IUpdateTrustAnchor trustAnchor,
        DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(trustAnchor);
        try
        {
            var file = PathFor(contentRoot);
            if (!File.Exists(file)) return [];
            var envelopes = JsonSerializer.Deserialize<List<SignedGrantEnvelope>>(
                File.ReadAllBytes(file), Json);
            if (envelopes is null) return [];
            var result = new List<StoredExtensionGrant>(Math.Min(envelopes.Count, MaxGrants));
            // The cap counts envelopes read, not grants accepted. Entries that fail verification
            // still use up a slot, so entries after the 500th are never looked at.
            foreach (var envelope in envelopes.Take(MaxGrants))
            {
                var verified = Verify(
                    envelope.Document, envelope.Signature, siteId, trustAnchor, utcNow);
                if (verified is not null) result.Add(verified);
            }
            return result;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Persists the signed documents atomically (temp file, then
    /// replace).</summary>
    public static void Write(string contentRoot, IEnumerable<StoredExtensionGrant> grants)
    {
        ArgumentNullException.ThrowIfNull(grants);
        var file = PathFor(contentRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var list = grants
            .Select(entry => new SignedGrantEnvelope(entry.Document, entry.Signature))
            .ToList();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(list, Json);
        var temp = file + ".tmp";
        File.WriteAllBytes(temp, bytes);
        // The previous file is replaced only once the new bytes are fully written to the temp
        // file.
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>Verifies one signed grant document: a trust anchor signature
    /// over SHA256(document bytes), single-site and single-purpose, and
    /// nothing issued more than six hours in the future
    /// (<paramref name="expectedValidationNonce"/> null skips the nonce
    /// check).</summary>
    public static StoredExtensionGrant? Verify(
        string document,
        string signature,
        Guid siteId,
        IUpdateTrustAnchor trustAnchor,
        DateTime utcNow,
        string? expectedValidationNonce = null)
    {
        ArgumentNullException.ThrowIfNull(trustAnchor);
        byte[] raw;
        byte[] sig;
        try
        {
            raw = Convert.FromBase64String(document);
            sig = Convert.FromBase64String(signature);
        }
        catch (FormatException) { return null; }

        // The signature covers the SHA-256 of the decoded document bytes, not the Base64 text, and
        // it is checked before any JSON parsing, so unsigned content never reaches the
        // deserializer.
        if (!trustAnchor.VerifyHash(SHA256.HashData(raw), sig)) return null;

        GrantDocument? parsed;
        try { parsed = JsonSerializer.Deserialize<GrantDocument>(raw, Json); }
        catch (JsonException) { return null; }
        if (parsed is null || parsed.SchemaVersion != 1
            || !string.Equals(parsed.Purpose, Purpose, StringComparison.Ordinal)
            || parsed.SiteId != siteId || string.IsNullOrWhiteSpace(parsed.PackageId)) return null;
        // An unrecognized source is not a grant.
        if (!ExtensionGrantSources.IsKnown(parsed.Source)) return null;
        if (expectedValidationNonce is not null
            && !string.Equals(parsed.ValidationNonce, expectedValidationNonce, StringComparison.Ordinal))
            return null;
        // The issue time may be at most six hours after utcNow. With utcNow at 12:00, a grant
        // issued at 17:59 passes and one issued at 18:01 is rejected.
        if (parsed.IssuedAtUtc > utcNow.AddHours(6)) return null;

        // Only "theme" in any letter case maps to Theme. Any other value, including null, becomes
        // Plugin.
        var grant = new ExtensionGrant(
            string.Equals(parsed.Kind, "theme", StringComparison.OrdinalIgnoreCase)
                ? ExtensionKind.Theme : ExtensionKind.Plugin,
            parsed.PackageId.Trim().ToLowerInvariant(),
            parsed.Source,
            parsed.Serial,
            parsed.ExpiresAtUtc,
            parsed.UpdatesUntilUtc,
            parsed.IssuedAtUtc);
        // The original Base64 strings are kept so Write can save them unchanged and the next Read
        // verifies the same bytes again.
        return new StoredExtensionGrant(grant, document, signature);
    }

    private sealed record SignedGrantEnvelope(string Document, string Signature);

    private sealed record GrantDocument
    {
        public int SchemaVersion { get; init; }
        public string? Purpose { get; init; }
        public Guid SiteId { get; init; }
        public string? Domain { get; init; }
        public string? Kind { get; init; }
        public string? PackageId { get; init; }
        public string? Source { get; init; }
        public int Serial { get; init; }
        public DateTime? ExpiresAtUtc { get; init; }
        public DateTime? UpdatesUntilUtc { get; init; }
        public string? CodeHint { get; init; }
        public string? ValidationNonce { get; init; }
        public DateTime IssuedAtUtc { get; init; }
    }
}

/// <summary>One verified grant, with the exact signed document and
/// signature it was read from.</summary>
public sealed record StoredExtensionGrant(
    ExtensionGrant Grant,
    string Document,
    string Signature);
