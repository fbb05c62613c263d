using System.Text.Json.Serialization;

namespace Zenvavel.Framework.Web.Assets;

/// <summary>
/// Contexte de sérialisation JSON généré pour ClientAssetManifest.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ClientAssetManifest))]
internal sealed partial class ClientAssetManifestJsonContext : JsonSerializerContext
{
}
