/*
 * Holds one deserialized dataset row; ParentSourceId names another row's SourceId, or is null when
 * the region has no parent.
 */
using Zenvavel.Framework.Core.Geography;
using System.Text.Json.Serialization;

namespace Zenvavel.Platform.Features.Geo.Services;

internal sealed record GeographicSeedRow(
    int SourceId,
    int? ParentSourceId,
    GeographicRegionType Type,
    string Code,
    string Name,
    string LatinName);
