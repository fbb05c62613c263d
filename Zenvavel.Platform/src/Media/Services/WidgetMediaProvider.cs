/*
 * Turns stored media files into image assets that widgets can use, reading them from the database
 * without change tracking. All three lookups keep only rows whose content type starts with
 * "image/" and build the same asset, with a URL of the form /media/{id}/{fileName}. FindAsync
 * resolves one id, FindManyAsync resolves a batch, and SearchAsync returns the newest matches for
 * a term.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Media.Services;

internal sealed class WidgetMediaProvider(PlatformDbContext dbContext) : IWidgetMediaProvider
{
    public async Task<WidgetMediaAsset?> FindAsync(Guid id, CancellationToken cancellationToken = default)
        => await dbContext.Set<Domain.MediaFile>()
            .AsNoTracking()
            .Where(file => file.Id == id && file.ContentType.StartsWith("image/"))
            .Select(file => new WidgetMediaAsset(
                file.Id,
                string.Format("/media/{0}/{1}", file.Id, file.FileName),
                file.FileName,
                file.AltText,
                file.Title))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

    public async Task<IReadOnlyDictionary<Guid, WidgetMediaAsset>> FindManyAsync(
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Empty GUIDs are dropped and duplicates collapsed before the 500 limit is checked. For
        // example, 600 ids that contain 150 repeats pass as 450.
        var distinctIds = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (distinctIds.Count > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(ids), "At most 500 media ids can be resolved in one request.");
        }
        if (distinctIds.Count == 0)
        {
            // When no ids remain, the database is not queried at all.
            return new Dictionary<Guid, WidgetMediaAsset>();
        }
        var assets = await dbContext.Set<Domain.MediaFile>()
            .AsNoTracking()
            .Where(file => distinctIds.Contains(file.Id) && file.ContentType.StartsWith("image/"))
            .Select(file => new WidgetMediaAsset(
                file.Id,
                string.Format("/media/{0}/{1}", file.Id, file.FileName),
                file.FileName,
                file.AltText,
                file.Title))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Ids that don't exist, or that aren't images, are left out of the dictionary rather than
        // mapped to null.
        return assets.ToDictionary(asset => asset.Id);
    }

    public async Task<IReadOnlyList<WidgetMediaAsset>> SearchAsync(string? term, int take, CancellationToken cancellationToken = default)
    {
        var query = dbContext.Set<Domain.MediaFile>()
            .AsNoTracking()
            .Where(file => file.ContentType.StartsWith("image/"));
        if (!string.IsNullOrWhiteSpace(term))
        {
            // The trimmed term is matched as a substring of the file name, or of the title or alt
            // text when those are present.
            var value = term.Trim();
            query = query.Where(file => file.FileName.Contains(value)
                || (file.Title != null && file.Title.Contains(value))
                || (file.AltText != null && file.AltText.Contains(value)));
        }
        // take is clamped, so 0 or a negative value returns at most 1 row and 500 returns at most
        // 100, newest first.
        return await query
            .OrderByDescending(file => file.CreatedOnUtc)
            .Take(Math.Clamp(take, 1, 100))
            .Select(file => new WidgetMediaAsset(
                file.Id,
                string.Format("/media/{0}/{1}", file.Id, file.FileName),
                file.FileName,
                file.AltText,
                file.Title))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
