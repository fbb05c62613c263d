namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>Every declared registration confirmation channel.</summary>
public interface IRegistrationConfirmationChannelCatalog
{
    IReadOnlyList<RegistrationConfirmationChannelDescriptor> All { get; }

    /// <summary>The channel with <paramref name="key"/>, or null.</summary>
    RegistrationConfirmationChannelDescriptor? Find(string key);
}
