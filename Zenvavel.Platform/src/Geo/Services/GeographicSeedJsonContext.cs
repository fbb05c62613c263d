using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenvavel.Platform.Features.Geo.Services;

[JsonSerializable(typeof(List<GeographicSeedRow>))]
internal sealed partial class GeographicSeedJsonContext : JsonSerializerContext;
