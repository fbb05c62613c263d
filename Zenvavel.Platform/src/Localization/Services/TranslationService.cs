using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Localization.Domain;
using Zenvavel.Platform.Features.Localization.Models;

namespace Zenvavel.Platform.Features.Localization.Services;

/// <summary>
/// The UI translation table: keeps the stored phrases in step with the declared and used strings,
/// lists them per culture, and saves, deletes, exports and imports the stored translations. Every
/// write clears the translator's cached catalogs.
/// </summary>
public sealed class TranslationService(
    PlatformDbContext dbContext,
    ICultureContext cultureContext,
    ITranslationStringCatalog catalog,
    ITranslationUsageRecorder usage,
    IEnumerable<ITranslationSource> sources,
    HybridCache cache,
    IClock clock)
{
    /// <summary>The translator's cache tag for every culture's catalog.</summary>
    private const string CacheTag = "zenvavel-translations";
    private const int MaxValueLength = 4000;

    /// <summary>
    /// Adds the declared strings and the strings used since the last sync that are not stored yet,
    /// refreshes the declared texts, and marks stored strings no longer declared as undeclared.
    /// </summary>
    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        var now = clock.UtcNow;
        var stored = await dbContext.Set<TranslationString>().ToDictionaryAsync(item => item.Key, StringComparer.OrdinalIgnoreCase, cancellationToken).ConfigureAwait(false);
        var declared = catalog.All.Where(item => TranslationConstants.IsValidKey(item.Key))
            .GroupBy(item => item.Key.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var (key, definition) in declared)
        {
            var entry = Find(stored, key, now);
            entry.IsDeclared = true;
            entry.DefaultText = Cut(definition.DefaultText, MaxValueLength);
            entry.Description = Cut(definition.Description, 512);
            entry.LastSeenOnUtc = now;
        }
        foreach (var used in usage.Drain().Where(item => TranslationConstants.IsValidKey(item.Key)))
        {
            var entry = Find(stored, used.Key.Trim(), now);
            entry.DefaultText ??= Cut(used.DefaultText, MaxValueLength);
            entry.LastSeenOnUtc = now;
        }
        foreach (var entry in stored.Values.Where(item => item.IsDeclared && !declared.ContainsKey(item.Key)))
            entry.IsDeclared = false;

        if (dbContext.ChangeTracker.HasChanges())
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One page of phrases in the requested culture (a configured language; otherwise the default
    /// one), filtered by group, search and status ("translated", "untranslated", "overridden",
    /// "inherited"; anything else lists all).
    /// </summary>
    public async Task<TranslationIndexModel> GetAsync(TranslationQuery query, IReadOnlyList<LanguageInfo> languages, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var culture = languages.FirstOrDefault(item => string.Equals(item.Code, query.Culture?.Trim(), StringComparison.OrdinalIgnoreCase))?.Code
            ?? cultureContext.DefaultLanguage.Code;
        var paging = query.Paging.Normalize(200);
        var inherited = await LoadInheritedAsync(culture, cancellationToken).ConfigureAwait(false);
        var strings = await dbContext.Set<TranslationString>().AsNoTracking()
            .Select(item => new
            {
                item.Id,
                item.Key,
                item.Group,
                item.DefaultText,
                item.Description,
                item.IsDeclared,
                Value = item.Values.Where(value => value.Culture == culture).Select(value => value.Value).FirstOrDefault(),
            })
            .OrderBy(item => item.Group).ThenBy(item => item.Key)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var all = strings.Select(item => new TranslationRow(item.Id, item.Key, item.Group, item.DefaultText ?? string.Empty, item.Description,
            item.IsDeclared, item.Value, inherited.GetValueOrDefault(item.Key))).ToList();

        var search = paging.Search?.Trim() ?? string.Empty;
        var status = string.IsNullOrWhiteSpace(query.Status) ? "all" : query.Status.Trim().ToLowerInvariant();
        var rows = all.Where(row => string.IsNullOrEmpty(query.Group) || string.Equals(row.Group, query.Group, StringComparison.OrdinalIgnoreCase))
            .Where(row => search.Length == 0
                || row.Key.Contains(search, StringComparison.OrdinalIgnoreCase)
                || row.DefaultText.Contains(search, StringComparison.OrdinalIgnoreCase)
                || row.EffectiveText.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Where(row => status switch
            {
                "translated" => row.IsTranslated,
                "untranslated" => !row.IsTranslated,
                "overridden" => !string.IsNullOrWhiteSpace(row.Value),
                "inherited" => row.IsInherited,
                _ => true
            })
            .ToList();
        var page = rows.Skip((paging.Page - 1) * paging.PageSize).Take(paging.PageSize).ToList();
        return new TranslationIndexModel(
            new PagedResult<TranslationRow>(page, paging.Page, paging.PageSize, rows.Count),
            languages,
            all.Select(row => row.Group).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToList(),
            culture,
            query.Group,
            status,
            search,
            all.Count,
            all.Count(row => row.IsTranslated),
            all.Count(row => !string.IsNullOrWhiteSpace(row.Value)));
    }

    /// <summary>Stores one translation; a blank value removes the stored one.</summary>
    public async Task<Result> SaveAsync(TranslationEditModel model, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        var result = await SaveManyAsync(model.Culture, new Dictionary<Guid, string> { [model.Id] = model.Value ?? string.Empty }, cancellationToken).ConfigureAwait(false);
        return result.IsFailure ? Result.Failure(result.Error) : Result.Success();
    }

    /// <summary>
    /// Stores the translations of several phrases in one culture; blank values remove the stored
    /// ones. Returns how many stored values changed.
    /// </summary>
    public async Task<Result<int>> SaveManyAsync(string culture, IReadOnlyDictionary<Guid, string> values, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var code = ResolveCulture(culture);
        if (code is null)
            return Result.Failure<int>(InvalidCulture);
        if (values.Values.Any(value => value?.Length > MaxValueLength))
            return Result.Failure<int>(new Error("translation.too_long", "متن ترجمه نباید بیش از ۴۰۰۰ نویسه باشد."));

        var ids = values.Keys.ToList();
        var strings = await dbContext.Set<TranslationString>().Include(item => item.Values)
            .Where(item => ids.Contains(item.Id)).ToListAsync(cancellationToken).ConfigureAwait(false);
        if (strings.Count != ids.Count)
            return Result.Failure<int>(new Error("translation.not_found", "عبارت مورد نظر یافت نشد."));
        var changed = strings.Count(item => Apply(item, code, values[item.Id], overwrite: true));
        return Result.Success(await CommitAsync(changed, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Deletes a phrase with all its translations.</summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entry = await dbContext.Set<TranslationString>().FirstOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (entry is null)
            return Result.Failure(new Error("translation.not_found", "عبارت مورد نظر یافت نشد."));
        dbContext.Remove(entry);
        await CommitAsync(1, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>The stored translations of a culture as a JSON object of key and text, by key.</summary>
    public async Task<string> ExportAsync(string culture, CancellationToken cancellationToken = default)
    {
        var code = ResolveCulture(culture) ?? culture;
        var entries = await dbContext.Set<TranslationValue>().AsNoTracking()
            .Where(value => value.Culture == code)
            .Select(value => new { value.TranslationString!.Key, value.Value })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Serialize(entries.OrderBy(item => item.Key, StringComparer.Ordinal).ToDictionary(item => item.Key, item => item.Value));
    }

    /// <summary>
    /// Reads a JSON object of key and text into a culture. Unknown keys become new, undeclared
    /// phrases; without Overwrite, phrases that already have a stored translation keep it.
    /// Returns how many stored values changed.
    /// </summary>
    public async Task<Result<int>> ImportAsync(TranslationImportModel model, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        var code = ResolveCulture(model.Culture);
        if (code is null)
            return Result.Failure<int>(InvalidCulture);
        Dictionary<string, string>? entries;
        try
        {
            entries = JsonSerializer.Deserialize<Dictionary<string, string>>(model.Json);
        }
        catch (JsonException)
        {
            entries = null;
        }
        if (entries is null)
            return Result.Failure<int>(new Error("translation.invalid_json", "ساختار این فایل «کلید: مقدار» نیست."));

        var now = clock.UtcNow;
        var stored = await dbContext.Set<TranslationString>().Include(item => item.Values)
            .ToDictionaryAsync(item => item.Key, StringComparer.OrdinalIgnoreCase, cancellationToken).ConfigureAwait(false);
        var changed = 0;
        foreach (var (key, value) in entries.Where(item => TranslationConstants.IsValidKey(item.Key) && !string.IsNullOrWhiteSpace(item.Value)))
        {
            if (Apply(Find(stored, key.Trim(), now), code, Cut(value, MaxValueLength)!, model.Overwrite))
                changed++;
        }
        return Result.Success(await CommitAsync(changed, cancellationToken).ConfigureAwait(false));
    }

    private static Error InvalidCulture => new("translation.invalid_culture", "زبان انتخاب‌شده معتبر نیست.");

    private string? ResolveCulture(string? culture)
        => string.IsNullOrWhiteSpace(culture)
            ? null
            : cultureContext.Languages.FirstOrDefault(language => string.Equals(language.Code, culture.Trim(), StringComparison.OrdinalIgnoreCase))?.Code;

    /// <summary>Sets, replaces or (for a blank value) removes one stored translation; true when it changed.</summary>
    private bool Apply(TranslationString entry, string culture, string? value, bool overwrite)
    {
        var current = entry.Values.FirstOrDefault(item => string.Equals(item.Culture, culture, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(value))
        {
            if (current is null)
                return false;
            entry.Values.Remove(current);
            dbContext.Remove(current);
            return true;
        }
        if (current is null)
        {
            // Added explicitly: the key is set on construction, so found through the navigation alone
            // it would be taken for an existing row.
            var added = new TranslationValue { TranslationStringId = entry.Id, Culture = culture, Value = value };
            dbContext.Add(added);
            entry.Values.Add(added);
            return true;
        }
        if (!overwrite || current.Value == value)
            return false;
        current.Value = value;
        return true;
    }

    private async Task<int> CommitAsync(int changed, CancellationToken cancellationToken)
    {
        if (changed == 0)
            return 0;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await cache.RemoveByTagAsync(CacheTag, cancellationToken).ConfigureAwait(false);
        return changed;
    }

    /// <summary>The stored phrase for a key, or a new undeclared one (grouped by the key's first segment).</summary>
    private TranslationString Find(Dictionary<string, TranslationString> stored, string key, DateTimeOffset now)
    {
        if (stored.TryGetValue(key, out var entry))
            return entry;
        var separator = key.IndexOf('.', StringComparison.Ordinal);
        entry = new TranslationString { Key = key, Group = Cut(separator > 0 ? key[..separator] : "general", 128)!, LastSeenOnUtc = now };
        dbContext.Add(entry);
        stored[key] = entry;
        return entry;
    }

    /// <summary>What the culture would show without a stored value: every source but the database, in order.</summary>
    private async Task<Dictionary<string, string>> LoadInheritedAsync(string culture, CancellationToken cancellationToken)
    {
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources.Where(source => source is not DatabaseTranslationSource).OrderBy(source => source.Order))
            foreach (var (key, value) in await source.LoadAsync(culture, cancellationToken).ConfigureAwait(false))
                if (!string.IsNullOrEmpty(value))
                    merged[key.Trim()] = value;
        return merged;
    }

    private static string? Cut(string? value, int maxLength)
        => value is null || value.Length <= maxLength ? value : value[..maxLength];
}
