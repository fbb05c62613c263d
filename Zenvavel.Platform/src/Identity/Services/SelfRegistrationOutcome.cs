namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>Result key returned when a visitor submitted a self-registration request.</summary>
public enum SelfRegistrationOutcome
{
    /// <summary>
    /// There are no explicit values. Adding a member between existing ones renumbers those after
    /// it.
    /// </summary>
    Created,
    AwaitingConfirmation,
    Masked,
    Failed,
}
