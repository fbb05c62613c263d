namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>The result of confirming a TOTP code, with the raw recovery codes.</summary>
internal sealed record TotpConfirmation(TotpConfirmationFailure Failure, IReadOnlyList<string> RecoveryCodes)
{
    /// <summary>
    /// Success is defined solely by Failure being None; RecoveryCodes is not consulted.
    /// </summary>
    public bool Succeeded => Failure == TotpConfirmationFailure.None;

    /// <summary>
    /// Failed results always carry an empty code list, never null.
    /// </summary>
    public static TotpConfirmation Failed(TotpConfirmationFailure failure) => new(failure, Array.Empty<string>());
}
