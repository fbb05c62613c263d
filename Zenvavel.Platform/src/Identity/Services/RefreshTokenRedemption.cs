using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// The outcome of redeeming a refresh token. On success it carries the user and the
/// token family details needed to issue a new sliding token; otherwise it carries the
/// reason the token was refused.
/// </summary>
public sealed record RefreshTokenRedemption
{
	#region Properties

	/// <summary>
	/// True when the token was redeemed, that is when no <see cref="Failure"/> is set.
	/// </summary>
	public bool Succeeded => !Failure.HasValue;


	/// <summary>
	/// The reason the token was refused, or null when it was redeemed.
	/// </summary>
	public RefreshTokenFailure? Failure
	{
		// Succeeded depends only on this value, so a success must leave it unset, and a refusal
		// must set it.
		get;
		init;
	}


	/// <summary>
	/// The user the token belongs to. Present only when the token is valid.
	/// </summary>
	public AppUser? User
	{
		get;
		init;
	}


	/// <summary>
	/// The id of the refresh token family the redeemed token belongs to.
	/// </summary>
	public Guid FamilyId
	{
		// On a refused redemption this stays Guid.Empty, so read it only when Succeeded is true.
		get;
		init;
	}


	/// <summary>
	/// The absolute expiry of the token family. A new sliding token should carry this
	/// exact moment so the per-family cap survives every redeem.
	/// </summary>
	public DateTime AbsoluteExpiresAtUtc
	{
		// Refused leaves this at DateTime.MinValue; it carries the family's cap only on success.
		get;
		init;
	}


	/// <summary>
	/// Whether the sign-in that started the family used a second factor.
	/// </summary>
	public bool MultiFactor
	{
		// Defaults to false on a refusal, which must not be read as a single-factor sign-in.
		get;
		init;
	}


	/// <summary>
	/// The id of the device the family is bound to, if any.
	/// </summary>
	public Guid? DeviceId
	{
		get;
		init;
	}


	/// <summary>
	/// Creates a refused redemption with the given reason.
	/// </summary>
	public static RefreshTokenRedemption Refused(RefreshTokenFailure failure)
		=> new()
		{
			Failure = failure
		};


	#endregion Properties
}
