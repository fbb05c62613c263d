namespace Zenvavel.Framework.Core.Assets;

/// <summary>A file picked from a package, with the package it came from.</summary>
public sealed record ResolvedClientAsset(string PackageName, string Version, ClientAssetFile File);
