namespace Zenvavel.Framework.Core.Assets;

/// <summary>Contributes client asset packages to the registry.</summary>
public interface IClientAssetProvider
{
    IEnumerable<ClientAssetDescriptor> GetAssets();
}
