namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>The contact point a confirmation is sent to.</summary>
public enum RegistrationContactChannel
{
    Email,
    Mobile
}
