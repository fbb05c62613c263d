/*
 * Stores and queries links between a registered SMS template code and the template id a gateway
 * configuration uses for it. Read methods run untracked queries; some return disabled rows, others
 * filter to enabled ones. SaveAsync validates against the template registry and gateway configs,
 * then inserts or updates the one row keyed by code and gateway. When that row is made preferred,
 * the flag is cleared on the code's other gateways. DeleteAsync removes by id with a direct
 * database delete.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

public sealed record SmsTemplateMappingInput
{
    public required string TemplateCode { get; init; }

    public required Guid ProviderConfigId { get; init; }

    public required string ProviderTemplateId { get; init; }

    /// <summary>
    /// Defaults to true, so an input that omits it saves an enabled mapping; IsPreferred defaults
    /// to false.
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    public bool IsPreferred { get; init; }

    public string? SampleText { get; init; }

    public string? Note { get; init; }
}

/// <summary>Application use cases for mappings.</summary>
public sealed class SmsTemplateMappingService
{
    private readonly PlatformDbContext _dbContext;
    private readonly ISmsTemplateRegistry _templates;
    public SmsTemplateMappingService(PlatformDbContext dbContext, ISmsTemplateRegistry templates)
    { _dbContext = dbContext; _templates = templates; }
    /// <summary>
    /// Returns every mapping, disabled ones included, sorted by template code.
    /// </summary>
    public async Task<IReadOnlyList<SmsTemplateMapping>> ListAsync(CancellationToken cancellationToken)
        => await _dbContext.Set<SmsTemplateMapping>().AsNoTracking().OrderBy(mapping => mapping.TemplateCode)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    public async Task<IReadOnlyList<SmsTemplateMapping>> ListForCodeAsync(string templateCode, CancellationToken cancellationToken)
        => await _dbContext.Set<SmsTemplateMapping>().AsNoTracking().Where(mapping => mapping.TemplateCode == templateCode).ToListAsync(cancellationToken).ConfigureAwait(false);
    /// <summary>
    /// Only an enabled row matches, so a disabled mapping for the same pair yields null as if none
    /// existed.
    /// </summary>
    public async Task<SmsTemplateMapping?> FindAsync(string templateCode, Guid providerConfigId, CancellationToken cancellationToken)
        => await _dbContext.Set<SmsTemplateMapping>().AsNoTracking().FirstOrDefaultAsync(mapping => mapping.TemplateCode == templateCode && mapping.ProviderConfigId == providerConfigId && mapping.IsEnabled, cancellationToken).ConfigureAwait(false);
    /// <summary>
    /// The cast to nullable Guid makes no match return null instead of Guid.Empty.
    /// </summary>
    public async Task<Guid?> FindPreferredGatewayAsync(string templateCode, CancellationToken cancellationToken)
        => await _dbContext.Set<SmsTemplateMapping>().AsNoTracking().Where(mapping => mapping.TemplateCode == templateCode && mapping.IsEnabled && mapping.IsPreferred)
            .Select(mapping => (Guid?)mapping.ProviderConfigId).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    /// <summary>
    /// Distinct runs in the database, then the case-insensitive set folds codes differing only in
    /// case, e.g. OTP and otp become one entry.
    /// </summary>
    public async Task<IReadOnlySet<string>> ListMappedCodesAsync(CancellationToken cancellationToken)
        => (await _dbContext.Set<SmsTemplateMapping>().AsNoTracking().Where(mapping => mapping.IsEnabled).Select(mapping => mapping.TemplateCode).Distinct().ToListAsync(cancellationToken).ConfigureAwait(false)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    public async Task<Result<Guid>> SaveAsync(SmsTemplateMappingInput input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Checks run in this order and stop at the first failure: unknown template code, blank
        // provider template id, then missing gateway config; nothing is written on failure.
        if (_templates.Find(input.TemplateCode) is null) return Result.Failure<Guid>(SmsErrors.TemplateUnknown(input.TemplateCode));
        if (string.IsNullOrWhiteSpace(input.ProviderTemplateId)) return Result.Failure<Guid>(new Error("sms.template_id_required", "شناسهٔ قالب در پنل درگاه را وارد کنید."));
        if (!await _dbContext.Set<SmsProviderConfig>().AnyAsync(config => config.Id == input.ProviderConfigId, cancellationToken).ConfigureAwait(false))
            return Result.Failure<Guid>(new Error("sms.gateway_missing", "درگاه پیدا نشد."));
        // Upsert lookup by exact code and gateway; the row is tracked, so the property sets below
        // are saved by SaveChangesAsync.
        var mapping = await _dbContext.Set<SmsTemplateMapping>().FirstOrDefaultAsync(candidate => candidate.TemplateCode == input.TemplateCode && candidate.ProviderConfigId == input.ProviderConfigId, cancellationToken).ConfigureAwait(false);
        if (mapping is null)
        {
            mapping = new SmsTemplateMapping { TemplateCode = input.TemplateCode, ProviderConfigId = input.ProviderConfigId, ProviderTemplateId = input.ProviderTemplateId.Trim() };
            _dbContext.Set<SmsTemplateMapping>().Add(mapping);
        }
        mapping.ProviderTemplateId = input.ProviderTemplateId.Trim(); mapping.IsEnabled = input.IsEnabled;
        // Blank sample text or note is stored as null; other text is trimmed.
        mapping.SampleText = string.IsNullOrWhiteSpace(input.SampleText) ? null : input.SampleText.Trim();
        mapping.Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        // ExecuteUpdateAsync sends its own UPDATE at once, outside the change tracker and before
        // SaveChangesAsync; it skips this gateway so the row being saved is untouched, and nothing
        // is cleared when the input is not preferred.
        if (input.IsPreferred)
            await _dbContext.Set<SmsTemplateMapping>().Where(other => other.TemplateCode == input.TemplateCode && other.ProviderConfigId != input.ProviderConfigId && other.IsPreferred)
                .ExecuteUpdateAsync(setters => setters.SetProperty(other => other.IsPreferred, false), cancellationToken).ConfigureAwait(false);
        mapping.IsPreferred = input.IsPreferred;
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Read after saving, so a newly added row's key is set by then.
        return Result.Success(mapping.Id);
    }
    /// <summary>
    /// Deletes in one statement without loading the row; zero affected rows, as from an unknown id,
    /// gives the mapping_missing failure.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken)
        => await _dbContext.Set<SmsTemplateMapping>().Where(mapping => mapping.Id == id).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false) > 0 ? Result.Success() : Result.Failure(new Error("sms.mapping_missing", "این نگاشت پیدا نشد."));
}
