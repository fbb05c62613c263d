/*
 * Supplies video files from the media library to widget lookups under the source
 * platform.media.video. SearchAsync lists the newest matches, and FindAsync maps a stored value
 * back to one item. Both use the same read-only video query and build items the same way: the
 * public URL as value, the title or file name as label, and the format and size as detail.
 * ExtractId parses that URL, so a saved choice round-trips.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Media.Player.Services;

internal sealed class MediaVideoLookupProvider(PlatformDbContext dbContext) : IWidgetLookupProvider
{
    private static readonly string[] StreamExtensions = { ".m3u8", ".mpd" };

    public string Source =>
        "platform.media.video";

    public async Task<IReadOnlyList<WidgetLookupItem>> SearchAsync(
        string? search,
        int take,
        CancellationToken cancellationToken = default)
    {
        IQueryable<Domain.MediaFile> rows = Videos();

        if (!string.IsNullOrWhiteSpace(search))
        {
            var value = search.Trim();
            // Matches the term in the file name or the title, and files without a title are
            // checked by name only.
            rows = rows.Where(file =>
                file.FileName.Contains(value) ||
                file.Title != null && file.Title.Contains(value));
        }

        var items = await rows
            .OrderByDescending(file => file.CreatedOnUtc)
            .Take(Math.Clamp(take, 1, 100))
            .Select(file => new
            {
                file.Id,
                file.FileName,
                file.Title,
                file.ContentType,
                file.SizeBytes
            })
            .ToListAsync(cancellationToken);

        var result = new List<WidgetLookupItem>();
        result.AddRange(items.Select(row => new WidgetLookupItem(
            PublicUrl(row.Id, row.FileName),
            string.IsNullOrWhiteSpace(row.Title) ? row.FileName : row.Title,
            Detail(row.FileName, row.ContentType, row.SizeBytes))));
        return result;
    }

    public async Task<WidgetLookupItem?> FindAsync(
        string? value,
        CancellationToken cancellationToken = default)
    {
        var id = ExtractId(value);
        if (id is null)
        {
            return null;
        }

        var row = await Videos()
            .Where(file => file.Id == id)
            .Select(file => new
            {
                file.Id,
                file.FileName,
                file.Title,
                file.ContentType,
                file.SizeBytes
            })
            .FirstOrDefaultAsync(cancellationToken);

        return row is null ? null : new WidgetLookupItem(
            PublicUrl(row.Id, row.FileName),
            string.IsNullOrWhiteSpace(row.Title) ? row.FileName : row.Title,
            Detail(row.FileName, row.ContentType, row.SizeBytes));
    }

    /// <summary>
    /// Treats a file as video when its content type starts with video/ or its name ends in .m3u8 or
    /// .mpd, which also catches stream manifests stored under another content type.
    /// </summary>
    private IQueryable<Domain.MediaFile> Videos()
    {
        return dbContext.Set<Domain.MediaFile>()
            .AsNoTracking()
            .Where(file =>
                file.ContentType.StartsWith("video/") ||
                StreamExtensions.Any(extension => file.FileName.EndsWith(extension)));
    }

    private static string PublicUrl(Guid id, string fileName)
    {
        return $"/media/{id}/{fileName}";
    }

    private static Guid? ExtractId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // For "/media/{id}/clip.mp4" the segments are media, id and clip.mp4. The id is the
        // segment right after the first "media" in any case, and a missing or unparsable segment
        // yields null.
        var segments = value.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var index = Array.FindIndex(
            segments,
            segment => string.Equals(
                segment,
                "media",
                StringComparison.OrdinalIgnoreCase));

        return index >= 0 &&
               index + 1 < segments.Length &&
               Guid.TryParse(segments[index + 1], out var id)
            ? id
            : null;
    }

    private static string Detail(string fileName, string contentType, long sizeBytes)
    {
        // A file of 1,572,864 bytes is 1.5 MB and prints as 1.5. Under 1 MB the size prints in
        // kilobytes with a floor of 1, so 300 bytes shows as 1.
        var mb = sizeBytes / 1024d / 1024d;
        var size = mb >= 1
            ? $"{mb:0.#} مگابایت"
            : $"{Math.Max(sizeBytes / 1024d, 1d):0} کیلوبایت";

        // video/mp4 gives mp4, while a manifest stored under another content type falls back to
        // its extension, such as m3u8.
        var format = contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
            ? contentType["video/".Length..]
            : Path.GetExtension(fileName).TrimStart('.');

        return string.IsNullOrEmpty(format)
            ? size
            : $"{format} — {size}";
    }
}
