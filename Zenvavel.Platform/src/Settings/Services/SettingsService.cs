/*
 * Stores each settings document as a JSON payload in one Setting row and serves reads through
 * HybridCache. GetAsync loads the payload only on a cache miss and falls back to a fresh default
 * instance when nothing usable is stored. SaveAsync validates the document, creates a version-1
 * row or bumps an existing row's version after a version check, writes the JSON, saves, and then
 * removes the cache entry so the next read reloads from the table.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Settings;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Settings.Domain;

namespace Zenvavel.Platform.Features.Settings.Services;

/// <summary>
/// The <see cref="ISettingsService"/> implementation over the <see cref="Setting"/> table:
/// payloads are JSON of the <c>{Name}Settings</c> document; every read is cached; each save
/// validates, bumps the version and busts the cache.
/// Rows are keyed by the current site.
/// </summary>
internal sealed partial class SettingsService : ISettingsService
{
	/// <summary>
	/// Web defaults give camelCase property names on write and case-insensitive matching on read,
	/// so stored payloads follow those rules.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	private PlatformDbContext dbContext;
	private HybridCache cache;
	private ISiteContext siteContext;
	private ISiteQueryScope siteQueryScope;

	public SettingsService(PlatformDbContext dbContext, HybridCache cache, ISiteContext siteContext, ISiteQueryScope siteQueryScope)
	{
		this.dbContext = dbContext;
		this.cache = cache;
		this.siteContext = siteContext;
		this.siteQueryScope = siteQueryScope;
	}

	/// <inheritdoc />
	public async Task<T> GetAsync<T>(CancellationToken cancellationToken = default) where T : class, ISettings, new()
	{
		string cacheKey = SettingKey(typeof(T).Name);

		// The state tuple lets the factory stay static and capture nothing. The site id is read at
		// call time, and the factory runs only when the cache has no entry for cacheKey.
		return await cache.GetOrCreateAsync(
			cacheKey,
			(dbContext, key: typeof(T).Name, currentSiteId: siteContext.SiteId),
			static async (state, ct) =>
			{
				string? payload = await Rows(state.dbContext, state.currentSiteId)
					.AsNoTracking()
					.Where(setting => setting.Key == state.key)
					.Select(setting => setting.Payload)
					.FirstOrDefaultAsync(ct)
					.ConfigureAwait(false);

				// No row gives a default instance, and a payload of JSON null deserializes to
				// null, which also gives new T().
				return payload is not null
					? JsonSerializer.Deserialize<T>(payload, JsonOptions) ?? new T()
					: new T();
			},
			cancellationToken: cancellationToken).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async Task<Result> SaveAsync<T>(T settings, CancellationToken cancellationToken = default) where T : class, ISettings, new()
	{
		// All validation messages are joined with spaces into one SETTINGS_INVALID error, and
		// nothing is written to the table or the cache.
		IReadOnlyList<ValidationResult> violations = settings.Validate();

		if (violations.Count > 0)
		{
			return Result.Failure(new Error("SETTINGS_INVALID", string.Join(" ", violations.Select(result => result.ErrorMessage))));
		}

		string key = SettingKey(typeof(T).Name);

		Setting? setting = await Rows().FirstOrDefaultAsync(row => row.Key == key, cancellationToken).ConfigureAwait(false);

		// A new row starts at Version 1 with an empty Payload, which is filled in below before the
		// save. Owner comes from the document.
		if (setting.IsNull())
		{
			setting = new Setting { Key = key, Owner = settings.Owner, Version = 1, Payload = string.Empty };
			dbContext.Settings.Add(setting);
		}
		else
		{
			// A mismatch between the tracked row's version and the one GetVersionInternalAsync
			// reports returns SETTINGS_CONCURRENCY without saving. Otherwise, for example, version
			// 3 becomes 4.
			int expectedVersion = await GetVersionInternalAsync(key, cancellationToken).ConfigureAwait(false);

			if (setting.Version != expectedVersion)
			{
				return Result.Failure(new Error("SETTINGS_CONCURRENCY", "این تنظیمات هم‌زمان در جای دیگر تغییر کرده است. لطفاً صفحه را تازه‌سازی و دوباره تلاش کنید."));
			}

			setting.Version = expectedVersion + 1;
		}

		using IDisposable writeScope = dbContext.BypassSiteQueryFilters();

		setting.Payload = JsonSerializer.Serialize(settings, JsonOptions);

		await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

		// The cache entry is dropped only after SaveChangesAsync succeeds. If the save throws, the
		// cached value stays as it was.
		await cache.RemoveAsync(key, cancellationToken).ConfigureAwait(false);

		return Result.Success();
	}
}
