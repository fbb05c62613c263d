using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Configuration;
using Zenvavel.Framework.Web.Modules;

namespace Zenvavel.Platform.Features.Developer.Services;

/// <summary>
/// Manages the trusted key registry from the admin panel.
/// </summary>
public sealed class DeveloperKeyService(IConfiguration configuration, IHostEnvironment environment, IWritableConfigStore config)
{
    /// <summary>The keys the host accepts, in the order they would appear in configuration.</summary>
    public IReadOnlyList<DeveloperSigningKey> List() =>
        DeveloperSigningKeys.Resolve(configuration, environment).Keys;

    /// <summary>
    /// Machine-local keys are left out because they are never written back to configuration.
    /// </summary>
    private IReadOnlyList<DeveloperSigningKey> Registered() =>
        [.. List().Where(key => !key.IsMachineLocal)];

    /// <summary>Registers another key, rejecting a malformed or already-registered entry.</summary>
    public async Task<Result<DeveloperSigningKey>> AddAsync(string? label, string publicKeyPem, CancellationToken cancellationToken)
    {
        // A null fingerprint means the PEM could not be parsed.
        var fingerprint = DeveloperSigningKeys.TryFingerprint(publicKeyPem);
        if (fingerprint is null)
        {
            return Result.Failure<DeveloperSigningKey>(new Error("developer.key_invalid",
                "کلید عمومی معتبر نیست. محتوای کامل فایل PEM (شامل خطوط BEGIN و END) را وارد کنید."));
        }

        var existing = Registered();
        // Duplicates are checked against every listed key, machine-local ones included, so a local
        // key cannot also be registered.
        if (List().Any(key => key.Fingerprint.Equals(fingerprint, StringComparison.Ordinal)))
        {
            return Result.Failure<DeveloperSigningKey>(new Error("developer.key_duplicate", "این کلید قبلاً ثبت شده است."));
        }

        // A blank label falls back to the fingerprint so the list never shows an empty name.
        var added = new DeveloperSigningKey(
            string.IsNullOrWhiteSpace(label) ? fingerprint : label.Trim(),
            publicKeyPem.Trim(),
            fingerprint,
            IsMachineLocal: false);

        // The whole registered list is rewritten, with the new key appended last.
        await WriteAsync([.. existing, added], cancellationToken).ConfigureAwait(false);
        return Result.Success(added);
    }

    /// <summary>Removes the key with the given fingerprint. Keys supplied by configuration cannot be removed this way.</summary>
    public async Task<Result> RemoveAsync(string fingerprint, CancellationToken cancellationToken)
    {
        // Only registered keys are searched, so a machine-local fingerprint reports as missing.
        var existing = Registered();
        var remaining = existing.Where(key => !key.Fingerprint.Equals(fingerprint, StringComparison.Ordinal)).ToList();
        // No change in count means nothing matched; every duplicate fingerprint would be dropped
        // together.
        if (remaining.Count == existing.Count)
        {
            return Result.Failure(new Error("developer.key_missing", "این کلید یافت نشد."));
        }

        await WriteAsync(remaining, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Writes the list as indexed label and publicKey pairs under the trusted-keys section.
    /// </summary>
    private async Task WriteAsync(IReadOnlyList<DeveloperSigningKey> keys, CancellationToken cancellationToken)
    {
        var values = new Dictionary<string, string?>(StringComparer.Ordinal);

        // Clear every existing entry first by writing null into each well-known slot, then restate
        // the list in order.
        for (var index = 0; index < MaxRegisteredKeys; index++)
        {
            // Nulling every slot up to the cap first stops a shorter list from leaving stale
            // trailing entries, e.g. removing one of three keys clears slot 2.
            values[$"{TrustedKeysSection}:{index}:label"] = null;
            values[$"{TrustedKeysSection}:{index}:publicKey"] = null;
        }

        // Keys beyond the cap are still written but would not be cleared by a later rewrite.
        for (var index = 0; index < keys.Count; index++)
        {
            values[$"{TrustedKeysSection}:{index}:label"] = keys[index].Label;
            values[$"{TrustedKeysSection}:{index}:publicKey"] = keys[index].PublicKeyPem;
        }

        await config.SetAsync(values, cancellationToken).ConfigureAwait(false);
    }

    private const string TrustedKeysSection = "Zenvavel:Developer:TrustedKeys";

    private const int MaxRegisteredKeys = 64;
}
