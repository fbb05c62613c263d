/*
 * A feature returns descriptors of the channels registrations can be confirmed through.
 */
namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>Declares registration confirmation channels.</summary>
public interface IRegistrationConfirmationChannelProvider
{
    IEnumerable<RegistrationConfirmationChannelDescriptor> GetRegistrationConfirmationChannels();
}
