/*
 * Stores, edits and resolves SMS gateway configurations. Each gateway's provider-specific settings
 * are kept as a flat JSON object, and secret fields are protected before storage and unprotected
 * only when a gateway is resolved. SaveAsync checks input against the descriptor of the provider
 * found in the registry. It merges the input with stored values so a blank secret keeps the old
 * one, and clears the default flag on other rows when a default is chosen. TestAsync and
 * RefreshCreditAsync get decrypted settings through ResolveAsync, call the provider, then load a
 * tracked copy to record the outcome.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// سرویس پیکربندی درگاه‌های پیامکی - CRUD، تست اتصال و گزارش اعتبار.
/// </summary>
public sealed class SmsProviderConfigService(
	PlatformDbContext dbContext,
	ISmsProviderRegistry registry,
	ISettingsSecretProtector secretProtector)
{
	/// <summary>
	/// Serializes only the merged settings dictionary. Web defaults set no dictionary key policy,
	/// so field keys are written unchanged, and the output is compact.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };

	/// <summary>فهرست درگاه‌ها.</summary>
	public async Task<IReadOnlyList<SmsProviderConfig>> ListAsync(CancellationToken cancellationToken)
		=> await dbContext.Set<SmsProviderConfig>().AsNoTracking().OrderByDescending(config => config.IsDefault).ThenBy(config => config.Priority).ThenBy(config => config.Name).ToListAsync(cancellationToken).ConfigureAwait(false);

	/// <summary>درگاه‌های فعال به ترتیب اولویت.</summary>
	public async Task<IReadOnlyList<SmsProviderConfig>> ListEnabledAsync(CancellationToken cancellationToken)
		=> await dbContext.Set<SmsProviderConfig>().AsNoTracking().Where(config => config.IsEnabled).OrderByDescending(config => config.IsDefault).ThenBy(config => config.Priority).ThenBy(config => config.Name).ToListAsync(cancellationToken).ConfigureAwait(false);

	/// <summary>یافتن درگاه.</summary>
	public async Task<SmsProviderConfig?> FindAsync(Guid id, CancellationToken cancellationToken)
		=> await dbContext.Set<SmsProviderConfig>().FirstOrDefaultAsync(config => config.Id == id, cancellationToken).ConfigureAwait(false);

	/// <summary>ثبت درگاه جدید یا ویرایش درگاه موجود.</summary>
	public async Task<Result<Guid>> SaveAsync(SmsProviderConfigInput input, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(input);
		// An unknown provider id fails before any database access.
		ISmsProvider? provider = registry.Find(input.ProviderId);
		if (provider is null)
		{
			return Result.Failure<Guid>(SmsErrors.ProviderUnknown(input.ProviderId));
		}
		// An Id that matches no row is an error; it does not fall through to creating a new
		// gateway.
		SmsProviderConfig? config = input.Id is { } id ? await FindAsync(id, cancellationToken).ConfigureAwait(false) : null;
		if (input.Id is not null && config is null)
		{
			return Result.Failure<Guid>(new Error("sms.gateway_missing", "درگاه پیدا نشد."));
		}
		// ویژگی‌های فعلی بازسازی می‌شوند تا مقدارهای محرمانه باقی بمانند.
		Dictionary<string, string?> current = config is null ? [] : ReadRaw(config.SettingsJson);
		var merged = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
		foreach (SmsProviderField field in provider.Descriptor.Fields)
		{
			// A key absent from input leaves value null, which is then handled like a blank entry.
			input.Values.TryGetValue(field.Key, out string? value);
			if (field.Secret)
			{
				// A blank secret keeps the stored value exactly as stored (already protected, not
				// protected again). For a new gateway, current is empty, so the blank secret
				// becomes null.
				merged[field.Key] = string.IsNullOrWhiteSpace(value) ? current.GetValueOrDefault(field.Key) : secretProtector.Protect(value);
				continue;
			}
			// For non-secret fields, blank input takes the field default. Secret and Multiline
			// field types keep surrounding whitespace; other types are trimmed, e.g. "  abc "
			// becomes "abc".
			merged[field.Key] = string.IsNullOrWhiteSpace(value) ? field.DefaultValue : field.Type is SmsProviderFieldType.Secret or SmsProviderFieldType.Multiline ? value : value.Trim();
		}
		// Runs on merged values, so a previously stored secret satisfies a required field. The
		// error lists field labels, not keys.
		var missing = provider.Descriptor.Fields.Where(field => field.Required && string.IsNullOrWhiteSpace(merged.GetValueOrDefault(field.Key))).Select(field => field.Label).ToList();
		if (missing.Count > 0)
		{
			return Result.Failure<Guid>(new Error("sms.gateway_incomplete", "این فیلدها لازم‌اند: " + string.Join("، ", missing)));
		}
		if (config is null)
		{
			config = new SmsProviderConfig { Name = input.Name, ProviderId = provider.Descriptor.Id };
			// AnyAsync queries the database and does not see this unsaved Add, so the first
			// gateway ever saved becomes default.
			dbContext.Set<SmsProviderConfig>().Add(config);
			// نخستین درگاه پیش‌فرض می‌شود.
			input = input with { IsDefault = input.IsDefault || !await AnyAsync(cancellationToken).ConfigureAwait(false) };
		}
		config.Name = input.Name.Trim();
		config.ProviderId = provider.Descriptor.Id;
		config.IsEnabled = input.IsEnabled;
		config.Priority = input.Priority;
		// Negative limits are clamped, e.g. -5 becomes 0.
		config.DailyLimit = Math.Max(0, input.DailyLimit);
		// Only descriptor fields are in merged, so stored keys the provider no longer declares are
		// dropped on save.
		config.SettingsJson = JsonSerializer.Serialize(merged, Json);
		if (input.IsDefault)
		{
			// ExecuteUpdateAsync runs in the database at once, separately from the
			// SaveChangesAsync below. Every other default row is cleared, and this row is excluded
			// by Id.
			await ClearDefaultAsync(config.Id, cancellationToken).ConfigureAwait(false);
			config.IsDefault = true;
		}
		else if (config.IsDefault && !input.IsDefault)
		{
			// Unsetting the flag does not choose another default, so no gateway may be default
			// afterwards.
			config.IsDefault = false;
		}
		await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		return Result.Success(config.Id);
	}

	/// <summary>حذف درگاه و نگاشت‌های الگوی مربوط به آن.</summary>
	public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken)
	{
		SmsProviderConfig? config = await FindAsync(id, cancellationToken).ConfigureAwait(false);
		if (config is null)
		{
			return Result.Failure(new Error("sms.gateway_missing", "درگاه پیدا نشد."));
		}
		// Mappings are deleted directly in the database before the gateway removal is saved.
		await dbContext.Set<SmsTemplateMapping>().Where(mapping => mapping.ProviderConfigId == id).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		dbContext.Set<SmsProviderConfig>().Remove(config);
		await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		return Result.Success();
	}

	/// <summary>تست اتصال و ذخیره نتیجه.</summary>
	public async Task<Result> TestAsync(Guid id, CancellationToken cancellationToken)
	{
		Result<ResolvedSmsGateway> resolved = await ResolveAsync(id, cancellationToken).ConfigureAwait(false);
		if (resolved.IsFailure)
		{
			return Result.Failure(resolved.Error);
		}
		ResolvedSmsGateway gateway = resolved.Value!;
		Result tested = await gateway.Provider.TestAsync(gateway.Settings, cancellationToken).ConfigureAwait(false);
		// ResolveAsync returns an untracked copy, so a tracked one is loaded here to store the
		// result. If the row was deleted meanwhile, the test result is still returned but not
		// recorded.
		SmsProviderConfig? config = await FindAsync(id, cancellationToken).ConfigureAwait(false);
		if (config is not null)
		{
			config.LastTestUtc = DateTimeOffset.UtcNow;
			config.LastTestSucceeded = tested.IsSuccess;
			// Stored error text is capped at 1000 characters via Truncate.
			config.LastTestError = tested.IsSuccess ? null : Truncate(tested.Error.Message, 1000);
			await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		}
		return tested;
	}

	/// <summary>گزارش و ذخیره اعتبار حساب.</summary>
	public async Task<Result<decimal>> RefreshCreditAsync(Guid id, CancellationToken cancellationToken)
	{
		Result<ResolvedSmsGateway> resolved = await ResolveAsync(id, cancellationToken).ConfigureAwait(false);
		if (resolved.IsFailure)
		{
			return Result.Failure<decimal>(resolved.Error);
		}
		ResolvedSmsGateway gateway = resolved.Value!;
		// Providers without credit lookup fail here and leave the stored credit unchanged.
		if (!gateway.Provider.Descriptor.Supports(SmsProviderCapabilities.CreditLookup))
		{
			return Result.Failure<decimal>(SmsErrors.NotSupported("گزارش اعتبار"));
		}
		Result<decimal> credit = await gateway.Provider.GetCreditAsync(gateway.Settings, cancellationToken).ConfigureAwait(false);
		if (credit.IsFailure)
		{
			// A failed lookup keeps the previous LastCredit and LastCreditUtc.
			return credit;
		}
		SmsProviderConfig? config = await FindAsync(id, cancellationToken).ConfigureAwait(false);
		if (config is not null)
		{
			config.LastCredit = credit.Value;
			config.LastCreditUtc = DateTimeOffset.UtcNow;
			await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		}
		return credit;
	}

	/// <summary>یافتن درگاه با شناسه و آماده‌سازی آن.</summary>
	public async Task<Result<ResolvedSmsGateway>> ResolveAsync(Guid id, CancellationToken cancellationToken)
	{
		// Untracked read; the resolved gateway carries a snapshot of the row.
		SmsProviderConfig? config = await dbContext.Set<SmsProviderConfig>().AsNoTracking().FirstOrDefaultAsync(candidate => candidate.Id == id, cancellationToken).ConfigureAwait(false);
		return config is null ? Result.Failure<ResolvedSmsGateway>(new Error("sms.gateway_missing", "درگاه پیدا نشد.")) : Resolve(config);
	}

	/// <summary>درگاه، تنظیمات محرمانه بازشده و فراهم‌ساز.</summary>
	public Result<ResolvedSmsGateway> Resolve(SmsProviderConfig config)
	{
		ArgumentNullException.ThrowIfNull(config);
		ISmsProvider? provider = registry.Find(config.ProviderId);
		if (provider is null)
		{
			return Result.Failure<ResolvedSmsGateway>(SmsErrors.ProviderUnknown(config.ProviderId));
		}
		// The settings inside the result hold unprotected secret values.
		return Result.Success(new ResolvedSmsGateway(config, provider, ToSettings(config, provider)));
	}

	/// <summary>
	/// Builds settings only for the provider's declared fields; stored keys it does not declare are
	/// ignored, and missing ones are passed on as null.
	/// </summary>
	private SmsProviderSettings ToSettings(SmsProviderConfig config, ISmsProvider provider)
	{
		Dictionary<string, string?> raw = ReadRaw(config.SettingsJson);
		var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
		foreach (SmsProviderField field in provider.Descriptor.Fields)
		{
			string? value = raw.GetValueOrDefault(field.Key);
			values[field.Key] = field.Secret ? secretProtector.Unprotect(value) : value;
		}
		return new SmsProviderSettings(values);
	}

	/// <summary>مقدارهای دیدنی فراهم‌ساز؛ مقدارهای محرمانه هرگز.</summary>
	public IReadOnlyDictionary<string, string?> ReadEditableValues(SmsProviderConfig config)
	{
		// An unknown provider yields an empty dictionary rather than the raw stored values.
		ArgumentNullException.ThrowIfNull(config);
		ISmsProvider? provider = registry.Find(config.ProviderId);
		Dictionary<string, string?> raw = ReadRaw(config.SettingsJson);
		var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
		if (provider is null)
		{
			return values;
		}
		foreach (SmsProviderField field in provider.Descriptor.Fields)
		{
			// Secret fields are reported as null so stored protected values never reach an edit
			// form; HasSecret tells whether one exists.
			values[field.Key] = field.Secret ? null : raw.GetValueOrDefault(field.Key);
		}
		return values;
	}

	/// <summary>آیا مقدار محرمانه ثبت شده؟</summary>
	public bool HasSecret(SmsProviderConfig config, string fieldKey)
	{
		ArgumentNullException.ThrowIfNull(config);
		// Checks presence of the stored protected value without unprotecting it. The key lookup
		// ignores case.
		return !string.IsNullOrWhiteSpace(ReadRaw(config.SettingsJson).GetValueOrDefault(fieldKey));
	}

	/// <summary>
	/// Counts only rows already persisted in the database.
	/// </summary>
	private Task<bool> AnyAsync(CancellationToken cancellationToken)
		=> dbContext.Set<SmsProviderConfig>().AnyAsync(cancellationToken);

	/// <summary>
	/// Bulk update with no change tracking, used by SaveAsync before it sets the new default.
	/// </summary>
	private async Task ClearDefaultAsync(Guid keepId, CancellationToken cancellationToken)
		=> await dbContext.Set<SmsProviderConfig>().Where(config => config.IsDefault && config.Id != keepId).ExecuteUpdateAsync(setters => setters.SetProperty(config => config.IsDefault, false), cancellationToken).ConfigureAwait(false);

	/// <summary>
	/// Tolerant parser: null or blank text, or a root that is not an object, gives an empty
	/// dictionary. Parse errors are swallowed and the entries read so far are kept. For
	/// {"a":"x","b":5}, reading b throws InvalidOperationException, so only a is returned. A JSON
	/// null value becomes null.
	/// </summary>
	private static Dictionary<string, string?> ReadRaw(string? json)
	{
		var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
		if (string.IsNullOrWhiteSpace(json))
		{
			return values;
		}
		try
		{
			if (JsonNode.Parse(json) is not JsonObject node)
			{
				return values;
			}
			foreach (KeyValuePair<string, JsonNode?> pair in node)
			{
				values[pair.Key] = pair.Value?.GetValue<string?>();
			}
		}
		catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
		{
		}
		return values;
	}

	/// <summary>
	/// Cuts by UTF-16 code units; a 1500-character message keeps its first 1000.
	/// </summary>
	internal static string Truncate(string value, int length) => value.Length <= length ? value : value[..length];
}
