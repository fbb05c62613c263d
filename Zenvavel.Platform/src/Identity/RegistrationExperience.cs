namespace Zenvavel.Platform.Features.Identity;

/// <summary>Which registration experience the account administrator has chosen.</summary>
/// <remarks>Exactly one experience is active at a time. The choice is stored as its integer
/// because the membership row belongs to the Identity assembly, which references Core but not
/// Domain. Reading it here gives the gallery one vocabulary for both sides.</remarks>
public enum RegistrationExperience
{
    /// <summary>The fields the administrator designed on the registration form.</summary>
    Standard = 0,

    /// <summary>The steps the administrator designed in the workflow designer.</summary>
    Workflow = 1,
}
