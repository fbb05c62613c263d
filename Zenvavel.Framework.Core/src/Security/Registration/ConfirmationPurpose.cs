namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>What a contact confirmation proves.</summary>
public enum ConfirmationPurpose
{
    /// <summary>Opening a newly registered account.</summary>
    Registration,

    /// <summary>Proving the account's e-mail address.</summary>
    EmailChange,

    /// <summary>Proving the account's mobile number.</summary>
    SmsChange
}
