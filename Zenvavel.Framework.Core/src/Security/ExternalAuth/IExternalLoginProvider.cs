/*
 * A feature returns descriptors of the external sign-in schemes it offers.
 */
namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>Declares external sign-in identities.</summary>
public interface IExternalLoginProvider
{
    IEnumerable<ExternalLoginProviderDescriptor> GetExternalLoginProviders();
}
