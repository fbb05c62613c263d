namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>
/// Resolves the directory the local storage provider keeps its files in.
/// </summary>
public interface IStorageRootResolver
{
    /// <summary>
    /// The returned directory is worked out from the installation root the caller passes in.
    /// </summary>
    string Resolve(string installationRoot);
}
