namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>One confirmation to deliver; carries a link or a code, according to <see cref="Proof"/>.</summary>
public sealed class RegistrationConfirmationMessage
{
    public required Guid UserId { get; init; }

    /// <summary>The e-mail address or mobile number it goes to.</summary>
    public required string Destination { get; init; }

    public required string DisplayName { get; init; }

    public required string SiteName { get; init; }

    public RegistrationConfirmationProof Proof { get; init; }

    public string? ConfirmationUrl { get; init; }

    public string? Code { get; init; }

    public int ExpiresInMinutes { get; init; }

    /// <summary>The culture the message is written in; null for the site default.</summary>
    public string? Culture { get; init; }
}
