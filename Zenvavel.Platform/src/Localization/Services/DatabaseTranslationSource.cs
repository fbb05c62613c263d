/*
 * Loads all non-empty translation values for one culture from the database, keyed by the related
 * translation string's key, into a case-insensitive dictionary. It reports an Order of 100
 * alongside other translation sources.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Localization.Domain;

namespace Zenvavel.Platform.Features.Localization.Services;

internal sealed class DatabaseTranslationSource : ITranslationSource
{
    private readonly PlatformDbContext dbContext;

    public DatabaseTranslationSource(PlatformDbContext dbContext)
    {
        this.dbContext = dbContext;
    }

    public int Order => 100;

    public async Task<IReadOnlyDictionary<string, string>> LoadAsync(string culture, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(culture))
        {
            // A blank culture returns an empty dictionary without querying.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var normalized = culture.Trim();
        // The trimmed culture must equal the stored culture exactly. Empty values are excluded, so
        // they never appear as translations.
        var rows = await dbContext.Set<TranslationValue>()
            .AsNoTracking()
            .Where(value => value.Culture == normalized && value.Value != "")
            .Select(value => new { value.TranslationString.Key, value.Value })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var dictionary = new Dictionary<string, string>(rows.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            // Keys that differ only by case collapse into one entry. With no ordering in the
            // query, which row's value wins is not fixed.
            dictionary[row.Key] = row.Value;
        }

        return dictionary;
    }
}
