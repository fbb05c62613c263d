/*
 * A feature returns descriptors of the registration sources accounts may carry.
 */
namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>Declares registration sources.</summary>
public interface IRegistrationSourceProvider
{
    IEnumerable<RegistrationSourceDescriptor> GetRegistrationSources();
}
