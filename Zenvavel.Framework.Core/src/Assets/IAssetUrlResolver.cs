namespace Zenvavel.Framework.Core.Assets;

/// <summary>Turns logical asset paths ("module:path", "theme:path", "~/path") into request addresses.</summary>
public interface IAssetUrlResolver
{
    /// <summary>The address with the build fingerprint.</summary>
    string Url(string logicalPath);

    /// <summary>The address without the build fingerprint.</summary>
    string RawUrl(string logicalPath);

    /// <summary>The base address a module's static files are served under.</summary>
    string ModuleBase(string moduleName);
}
