namespace Zenvavel.Platform.Features.Identity;

/// <summary>Self-service registration and the confirmation it demands.</summary>
public enum RegistrationConfirmationMode
{
    /// <summary>Self-service registration is not offered.</summary>
    Disabled = 0,

    /// <summary>An account is created immediately and one confirmation is offered, never enforced.</summary>
    Optional = 1,

    /// <summary>A confirmation is sent and the account is held until it is used.</summary>
    Required = 2,
}
