namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>Every declared external sign-in identity.</summary>
public interface IExternalLoginProviderCatalog
{
    IReadOnlyList<ExternalLoginProviderDescriptor> All { get; }

    /// <summary>The normalized authorization origins of every provider.</summary>
    IReadOnlyList<string> FormActionOrigins { get; }

    /// <summary>The provider with <paramref name="scheme"/>, or null.</summary>
    ExternalLoginProviderDescriptor? Find(string scheme);
}
