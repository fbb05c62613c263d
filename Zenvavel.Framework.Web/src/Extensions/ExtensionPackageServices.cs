/*
 * Immutable records that describe a staged extension package: each file by path, size and Sha256
 * string, and the package's kind, identity, version, display name, platform version range,
 * dependencies and files.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Web.Extensions;

internal sealed record ExtensionFileInventory(string Path, long Size, string Sha256);
/// <summary>
/// Files holds one ExtensionFileInventory entry per packaged file.
/// </summary>
internal sealed record StagedExtensionPackage(ExtensionKind Kind, string PackageId, string Version, string DisplayName, string PlatformVersionRange, IReadOnlyList<ExtensionDependency> Dependencies, IReadOnlyList<ExtensionFileInventory> Files);
