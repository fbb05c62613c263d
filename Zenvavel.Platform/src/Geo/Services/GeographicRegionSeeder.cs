/*
 * Reads the embedded JSON region dataset, validates it, and inserts only the rows whose source id
 * is not yet stored, so a repeated run adds nothing once every row exists. SeedAsync drives the
 * flow: it calls LoadRowsAsync, then Validate, then looks up the stored regions, then runs a
 * two-pass insert that links parents through a source-id-to-id map before a single
 * SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Geo.Domain;
using System.Reflection;
using System.Text.Json;

namespace Zenvavel.Platform.Features.Geo.Services;

/// <summary>
/// Imports the immutable provincial/city/district dataset embedded in the assembly from
/// <c>geographic.json</c> once, keyed by the source integer id.
/// </summary>
internal sealed class GeographicRegionSeeder
{
    /// <summary>
    /// Manifest resource name; if no resource has this exact name, LoadRowsAsync throws.
    /// </summary>
    private const string ResourceName = "Zenvavel.Platform.Geography.geographic.json";

    private readonly PlatformDbContext dbContext;
    private readonly ILogger<GeographicRegionSeeder> logger;

    public GeographicRegionSeeder(PlatformDbContext dbContext, ILogger<GeographicRegionSeeder> logger)
    {
        this.dbContext = dbContext;
        this.logger = logger;
    }

    public async Task SeedAsync(CancellationToken cancellationToken = default)
    {
        var rows = await LoadRowsAsync(cancellationToken).ConfigureAwait(false);
        Validate(rows);

        // Maps each stored SourceId to its Id; a duplicated SourceId in the table makes the
        // dictionary build throw.
        var existing = await this.dbContext.Set<GeographicRegion>()
            .AsNoTracking()
            .ToDictionaryAsync(region => region.SourceId, region => region.Id, cancellationToken)
            .ConfigureAwait(false);

        // Aggregates reference parents by id, but the seed data references them by the source integer id.
        // Create every missing region with no parent first (so each gets its id), then resolve its
        // parent relationship from the id map before saving.
        var added = new List<(GeographicRegion Region, int? ParentSourceId)>();
        foreach (var row in rows.OrderBy(row => row.Type).ThenBy(row => row.SourceId))
        {
            if (existing.ContainsKey(row.SourceId))
            {
                continue;
            }

            var region = new GeographicRegion
            {
                SourceId = row.SourceId,
                Type = row.Type,
                Code = row.Code,
                Name = row.Name,
                LatinName = row.LatinName,
            };

            // Recording new rows in the same map lets the second pass resolve parents that are
            // added in this same run, not only parents that are already stored.
            existing.Add(region.SourceId, region.Id);
            added.Add((region, row.ParentSourceId));
        }

        if (added.Count == 0)
        {
            return;
        }

        foreach (var (region, parentSourceId) in added)
        {
            if (parentSourceId is not null)
            {
                // Validate guarantees every parent source id appears in the dataset, and every
                // dataset row is by now either stored or added above, so this lookup always finds
                // its key.
                region.ParentId = existing[parentSourceId.Value];
            }

            this.dbContext.Add(region);
        }

        await this.dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        this.logger.LogInformation(
            "Seeded {Count} geographic regions from the platform reference dataset.",
            added.Count);
    }

    private static async Task<IReadOnlyList<GeographicSeedRow>> LoadRowsAsync(CancellationToken cancellationToken)
    {
        await using var stream = typeof(GeographicRegionSeeder).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The embedded geographic seed resource '{ResourceName}' was not found.");

        var rows = await JsonSerializer.DeserializeAsync(
            stream, GeographicSeedJsonContext.Default.ListGeographicSeedRow, cancellationToken).ConfigureAwait(false);
        // Deserialization yields null when the JSON content is the literal null.
        return rows ?? throw new InvalidOperationException("The embedded geographic seed dataset is empty.");
    }

    private static void Validate(IReadOnlyList<GeographicSeedRow> rows)
    {
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("The embedded geographic seed dataset contains no rows.");
        }

        var ids = new HashSet<int>();
        foreach (var row in rows)
        {
            // HashSet.Add returns false on a repeat, so the ids 1, 2, 2 fail at the third row;
            // zero and negative ids also fail.
            if (row.SourceId <= 0 || !ids.Add(row.SourceId))
            {
                throw new InvalidOperationException($"The geographic seed source id '{row.SourceId}' is invalid or duplicated.");
            }

            // Enum.IsDefined rejects numeric type values that fall outside GeographicRegionType.
            if (!Enum.IsDefined(row.Type) || string.IsNullOrWhiteSpace(row.Name))
            {
                throw new InvalidOperationException($"The geographic seed row '{row.SourceId}' has invalid required data.");
            }
        }

        // This check runs as a separate pass because a child row may come before its parent in the
        // file, so the id set must be complete first.
        foreach (var row in rows)
        {
            if (row.ParentSourceId is not null && !ids.Contains(row.ParentSourceId.Value))
            {
                throw new InvalidOperationException($"The geographic seed row '{row.SourceId}' references missing parent '{row.ParentSourceId}'.");
            }
        }
    }
}
