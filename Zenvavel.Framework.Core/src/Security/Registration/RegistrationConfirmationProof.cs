namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>How the recipient proves they received the confirmation.</summary>
public enum RegistrationConfirmationProof
{
    /// <summary>Opening a one-time link.</summary>
    Link,

    /// <summary>Typing a short code.</summary>
    Code
}
