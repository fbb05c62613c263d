/*
 * Looks packages up by name and expands the requested names into files of one kind and direction.
 */
namespace Zenvavel.Framework.Core.Assets;

/// <summary>The registered client asset packages, resolved dependency-first.</summary>
public interface IClientAssetRegistry
{
    IReadOnlyList<ClientAssetDescriptor> All { get; }

    ClientAssetDescriptor? Find(string name);

    IReadOnlyList<ResolvedClientAsset> Resolve(
        IEnumerable<string> names,
        ClientAssetKind kind,
        ClientAssetDirection direction);
}
