namespace Zenvavel.Framework.Core.Extensions;

/// <summary>A package another needs: kind (<c>plugin</c> or <c>theme</c>), id and optional version range.</summary>
public sealed record ExtensionDependency(string Kind, string PackageId, string? VersionRange = null);
