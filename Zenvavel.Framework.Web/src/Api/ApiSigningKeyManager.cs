using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Configuration;

namespace Zenvavel.Framework.Web.Api;

/// <summary>
/// Reports on, and rotates, the API host's signing key.
/// </summary>
/// <remarks>
/// Rotation persists the new secret through the writable configuration store and swaps the live
/// value in place. The key it replaces is still accepted, so tokens signed before the swap keep
/// validating until they expire or this process restarts.
///
/// The swap is atomic rather than quiescent: <see cref="ApiSigningKey.Rotate"/> replaces one
/// immutable snapshot reference, so a request in mid-validation keeps the key it started with and
/// every new one sees the new key — there is no instant at which the host holds a half-rotated pair.
///
/// Rotation is local to this host: another node in a scaled-out deployment keeps its own key.
/// That is stated rather than papered over — see <see cref="ApiSigningKey"/> for what the single
/// snapshot model does and does not cover.
/// </remarks>
public sealed class ApiSigningKeyManager : IApiSigningKeyManager
{
    private readonly ApiSigningKey _signingKey;
    private readonly IWritableConfigStore _configStore;
    private readonly ILogger<ApiSigningKeyManager> _logger;

    // Serialises rotations: two concurrent file writes of the same key would race on the local
    // configuration file. Rotation is an administrative one-off, so contention is not a concern.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ApiSigningKeyManager(
        ApiSigningKey signingKey,
        IWritableConfigStore configStore,
        ILogger<ApiSigningKeyManager> logger)
    {
        _signingKey = signingKey;
        _configStore = configStore;
        _logger = logger;
    }

    /// <summary>
    /// Reads three properties separately; a rotation between reads can mix values from two
    /// snapshots.
    /// </summary>
    public ApiSigningKeyStatus GetStatus() =>
        new(_signingKey.IsEphemeral, _signingKey.AcceptsPreviousKey, _signingKey.RotatedOnUtc);

    public async Task<Result> RotateAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting throws before anything is generated or written, and the
        // finally is not reached, so the gate is not released twice.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var secret = ApiSigningKey.GenerateSecret();

            try
            {
                // A persistence failure leaves the live key untouched: Rotate is only reached
                // after this write succeeds.
                await _configStore
                    .SetAsync(new Dictionary<string, string?>(StringComparer.Ordinal)
                    {
                        ["Zenvavel:Secrets:Api:SigningKey"] = secret
                    }, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(
                    exception,
                    "The API signing key could not be written to {Path}.",
                    _configStore.FilePath);

                // The message is user-facing text for the settings screen; the code is the stable
                // identifier callers should match on.
                return Result.Failure(new Error(
                    "api.signing_key.not_writable",
                    "فایل پیکربندی محلی قابل نوشتن نیست؛ کلید امضا ذخیره نشد."));
            }

            // Written first, so the value that survives the next restart is exactly the one the
            // host is about to start using.
            _signingKey.Rotate(secret);

            // Logged as a warning so the rotation stands out in the log, since it changes which
            // tokens the host accepts.
            _logger.LogWarning(
                "The API signing key was rotated. Tokens signed by the previous key stay valid " +
                "until they expire or this process restarts.");

            return Result.Success();
        }
        finally
        {
            _gate.Release();
        }
    }
}
