namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>A confirmation that succeeded: whose contact, and for what.</summary>
public sealed record ConfirmedContact(Guid UserId, ConfirmationPurpose Purpose);
