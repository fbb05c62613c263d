/*
 * Maintains the stored list of languages: two no-tracking reads feed the list and edit screens,
 * and five write methods create, update, set the default, toggle and delete rows. Each write loads
 * tracked entities, changes them and ends in SaveAndInvalidateAsync, which saves, evicts the
 * cached language tag and records an activity entry, in that order. When a rule is broken, the
 * method returns a failed Result with an error code instead of throwing. The default language
 * stays enabled and cannot be disabled or deleted, and SetDefaultAsync moves the default flag so
 * that one row carries it.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Localization.Domain;
using Zenvavel.Platform.Features.Localization.Models;

namespace Zenvavel.Platform.Features.Localization.Services;

/// <summary>Manages the site's language registry.</summary>
public sealed class LanguageService(
    PlatformDbContext dbContext,
    ICacheTagInvalidator cache,
    IActivityLogger activityLogger)
{
    /// <summary>Returns every language ordered for display.</summary>
    public async Task<IReadOnlyList<LanguageListItem>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The projection runs inside the query, so only the listed columns are read. AsNoTracking
        // fits because nothing read here is saved.
        return await dbContext.Set<Language>()
            .AsNoTracking()
            .OrderBy(language => language.DisplayOrder)
            .Select(language => new LanguageListItem(
                language.Id,
                language.Code,
                language.Name,
                language.NativeName,
                language.IsRtl,
                language.IsDefault,
                language.IsEnabled,
                language.DisplayOrder))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Returns a language for editing, or <see langword="null"/> when it does not exist.</summary>
    public async Task<LanguageEditModel?> GetForEditAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // This read skips tracking because only a copy is returned. UpdateAsync reloads a tracked
        // entity before it changes anything.
        Language? language = await dbContext.Set<Language>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        // The default, enabled and display-order values are left out of the edit model, so only
        // the dedicated methods change them.
        return language is null
            ? null
            : new LanguageEditModel
            {
                Id = language.Id,
                Code = language.Code,
                Name = language.Name,
                NativeName = language.NativeName,
                IsRtl = language.IsRtl,
            };
    }

    /// <summary>Adds a new, enabled language.</summary>
    public async Task<Result> CreateAsync(LanguageEditModel model, CancellationToken cancellationToken = default)
    {
        // The code is trimmed before both checks, so " fa-IR " is validated, compared and stored
        // as "fa-IR".
        string code = model.Code.Trim();
        if (!IsValidCulture(code))
        {
            return Result.Failure(new Error("language.invalid_code", "کد زبان یک کد فرهنگ معتبر نیست (مثل en-US)."));
        }

        if (await dbContext.Set<Language>().AnyAsync(item => item.Code == code, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure(new Error("language.duplicate", "این زبان قبلاً افزوده شده است."));
        }

        // Casting to int? lets MaxAsync return null on an empty table instead of throwing. With
        // the -1 fallback the first language gets order 0, and existing orders 0, 1 and 4 give a
        // new order of 5.
        int nextOrder = await dbContext.Set<Language>()
            .Select(item => (int?)item.DisplayOrder)
            .MaxAsync(cancellationToken)
            .ConfigureAwait(false) ?? -1;

        // New rows start enabled and never as the default; only SetDefaultAsync grants the default
        // flag.
        var language = new Language
        {
            Code = code,
            Name = model.Name.Trim(),
            NativeName = model.NativeName.Trim(),
            IsRtl = model.IsRtl,
            IsEnabled = true,
            IsDefault = false,
            DisplayOrder = nextOrder + 1,
        };
        dbContext.Add(language);
        await SaveAndInvalidateAsync("language.created", language.Id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>Updates a language's display names and direction.</summary>
    public async Task<Result> UpdateAsync(Guid id, LanguageEditModel model, CancellationToken cancellationToken = default)
    {
        Language? language = await FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (language is null)
        {
            return NotFound();
        }

        // The code cannot change after creation; this method changes only the names and the text
        // direction.
        language.Name = model.Name.Trim();
        language.NativeName = model.NativeName.Trim();
        language.IsRtl = model.IsRtl;
        await SaveAndInvalidateAsync("language.updated", id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>Makes a language the default, clearing the flag from every other language.</summary>
    public async Task<Result> SetDefaultAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Every row is loaded with tracking so that all the default flags are rewritten in one
        // save. For example, if A is the default and B is the target, A ends as false and B as
        // true.
        List<Language> all = await dbContext.Set<Language>().ToListAsync(cancellationToken).ConfigureAwait(false);
        Language? target = all.FirstOrDefault(item => item.Id == id);
        // An unknown id returns before any flag changes, so nothing is saved.
        if (target is null)
        {
            return NotFound();
        }

        foreach (Language item in all)
        {
            item.IsDefault = item.Id == id;
        }

        // This keeps the rule that SetEnabledAsync guards: the default language is always enabled.
        target.IsEnabled = true;
        await SaveAndInvalidateAsync("language.default_changed", id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>Enables or disables a language.</summary>
    public async Task<Result> SetEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default)
    {
        Language? language = await FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (language is null)
        {
            return NotFound();
        }

        // Only disabling the default language is refused. Setting a value the row already has
        // still saves and logs.
        if (!enabled && language.IsDefault)
        {
            return Result.Failure(new Error("language.default_disable", "زبان پیش‌فرض را نمی‌توان غیرفعال کرد."));
        }

        language.IsEnabled = enabled;
        await SaveAndInvalidateAsync(enabled ? "language.enabled" : "language.disabled", id, cancellationToken)
            .ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>Deletes a language.</summary>
    /// <remarks>The default language is never deleted.</remarks>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        Language? language = await FindAsync(id, cancellationToken).ConfigureAwait(false);
        if (language is null)
        {
            return NotFound();
        }

        // To remove this language, another one must first be made the default through
        // SetDefaultAsync.
        if (language.IsDefault)
        {
            return Result.Failure(new Error("language.default_delete", "زبان پیش‌فرض را نمی‌توان حذف کرد."));
        }

        dbContext.Remove(language);
        await SaveAndInvalidateAsync("language.deleted", id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Unlike the reads above, this load is tracked, so changes made by the callers are written by
    /// SaveChangesAsync.
    /// </summary>
    private async Task<Language?> FindAsync(Guid id, CancellationToken cancellationToken)
    {
        return await dbContext.Set<Language>().FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The save runs first. If it throws, the cache is left as it is and no activity is logged.
    /// </summary>
    private async Task SaveAndInvalidateAsync(string action, Guid id, CancellationToken cancellationToken)
    {
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await cache.EvictAsync(new[] { "zenvavel-languages" }, cancellationToken)
            .ConfigureAwait(false);
        await activityLogger.LogAsync(action, "Language", id.ToString())
            .ConfigureAwait(false);
    }

    private static Result NotFound() =>
        Result.Failure(new Error("language.not_found", "زبان یافت نشد."));

    /// <summary>
    /// A code is valid when .NET can resolve the culture name, for example "en-US". Only
    /// CultureNotFoundException turns into false; other exceptions propagate.
    /// </summary>
    private static bool IsValidCulture(string code)
    {
        try
        {
            CultureInfo.GetCultureInfo(code);
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }
}
