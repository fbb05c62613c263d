using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Verifies artefact signatures against the compiled production key. No
/// configuration can seed an update-trust key: <c>UpdateOptions</c> is
/// writable over a single admin request, so a database adversary that said
/// "my key is the artefact key" would otherwise own the update channel.
/// </summary>
public sealed class UpdateTrustAnchor : IUpdateTrustAnchor
{
	/// <summary>
	/// The production P-256 public key, PEM.
	/// </summary>
	private const string ProductionPublicKeyPem =
		"-----BEGIN PUBLIC KEY-----\r\n" +
		"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEL6gjeiqRD2EH+W6mHvnG/vsLGyJ7\r\n" +
		"TOPDy/eHDcuExXhe4xlnzA30BTOoOX8NKyDG3EEvzpoFTJgwZGAeQhZAdQ==\r\n" +
		"-----END PUBLIC KEY-----";

	private readonly IOptionsMonitor<UpdateOptions> _options;
	private readonly Lock _keyGate = new();
	private ECDsa? _importedKey;
	private string? _importedKeyPem;

	/// <summary>
	/// Caches the trust decision for the configured key, keyed on that key. An
	/// immutable pair swapped through a volatile reference: the decision and
	/// its key can never be seen torn from one another.
	/// </summary>
	private volatile TrustDecision? _trusted;

	public UpdateTrustAnchor(IOptionsMonitor<UpdateOptions> optionsMonitor)
	{
		_options = optionsMonitor;
	}

	public string? SigningPublicKeyPem
	{
		get
		{
			var configured = _options.CurrentValue.SigningPublicKey;

			// Reused while the configured value is unchanged; a changed value
			// is resolved again.
			var cached = _trusted;
			// Ordinal match on the raw configured text. A null decision is cached too, so an
			// untrusted key is not re-checked until the setting changes.
			if (cached is not null && string.Equals(cached.Configured, configured, StringComparison.Ordinal))
			{
				return cached.Trusted;
			}

			// Concurrent callers may both resolve the same value. The result depends only on the
			// configured string, so whichever write lands is correct.
			var decision = new TrustDecision(configured, ResolveTrustedPublicKey(configured));
			_trusted = decision;
			return decision.Trusted;
		}
	}

	/// <summary>
	/// Imported once per PEM and reused under a lock instead of recreating the
	/// <see cref="ECDsa"/> on every call. A PEM change re-imports, so a rotated
	/// key still takes effect without a restart.
	/// </summary>
	public bool VerifyHash(byte[] hash, byte[] signature)
	{
		ArgumentNullException.ThrowIfNull(hash);
		ArgumentNullException.ThrowIfNull(signature);

		var pem = SigningPublicKeyPem;
		// With no trusted key, every signature is rejected.
		if (pem is null)
		{
			return false;
		}

		// The lock spans import, swap and verify, so no thread can dispose the key while another
		// verifies with it.
		using var _ = _keyGate.EnterScope();
		try
		{
			if (_importedKey is null || !string.Equals(_importedKeyPem, pem, StringComparison.Ordinal))
			{
				var imported = ECDsa.Create();
				imported.ImportFromPem(pem.AsSpan());
				// The previous key is disposed only after the replacement has imported.
				_importedKey?.Dispose();
				_importedKey = imported;
				_importedKeyPem = pem;
			}

			return _importedKey.VerifyHash(hash, signature);
		}
		catch (Exception ex) when (ex is CryptographicException or ArgumentException)
		{
			// Any import or verify failure drops the cached key, so the next call imports afresh.
			// The failure reads as an invalid signature.
			_importedKey?.Dispose();
			_importedKey = null;
			_importedKeyPem = null;
			return false;
		}
	}

	/// <summary>True only when <paramref name="signingPublicKeyPem"/> holds the same public key as the production anchor.</summary>
	public bool IsTrusted(string? signingPublicKeyPem)
	{
		return HaveSamePublicKey(signingPublicKeyPem, ProductionPublicKeyPem);
	}

	/// <summary>
	/// Operator keys are accepted only when they are exactly the compiled production
	/// anchor. Letting <c>UpdateOptions.SigningPublicKey</c> substitute a key would
	/// make update trust flow through a database-adaptable setting.
	/// </summary>
	public static string? ResolveTrustedPublicKey(string? signingPublicKeyPem)
	{
		// Returns the compiled PEM, never the configured text, so only the anchor's own encoding
		// reaches the verifier.
		return !HaveSamePublicKey(signingPublicKeyPem, ProductionPublicKeyPem)
			? null
			: ProductionPublicKeyPem;
	}

	private static bool IsValidPublicKey(string? pem)
	{
		if (string.IsNullOrWhiteSpace(pem))
		{
			return false;
		}

		try
		{
			using var ecdsa = ECDsa.Create();
			ecdsa.ImportFromPem(pem.AsSpan());
			return true;
		}
		catch (Exception ex) when (ex is CryptographicException or ArgumentException)
		{
			return false;
		}
	}

	private static bool HaveSamePublicKey(string? candidatePem, string trustedPem)
	{
		// An empty or whitespace key is never trusted.
		if (string.IsNullOrWhiteSpace(candidatePem))
		{
			return false;
		}

		try
		{
			using var candidate = ECDsa.Create();
			candidate.ImportFromPem(candidatePem.AsSpan());
			using var trusted = ECDsa.Create();
			trusted.ImportFromPem(trustedPem.AsSpan());

			// Comparing exported SubjectPublicKeyInfo bytes ignores PEM wrapping and line-ending
			// differences.
			var candidateKey = candidate.ExportSubjectPublicKeyInfo();
			var trustedKey = trusted.ExportSubjectPublicKeyInfo();
			return candidateKey.Length == trustedKey.Length &&
				CryptographicOperations.FixedTimeEquals(candidateKey, trustedKey);
		}
		catch (Exception ex) when (ex is CryptographicException or ArgumentException)
		{
			return false;
		}
	}

	private sealed record TrustDecision(string? Configured, string? Trusted);
}
