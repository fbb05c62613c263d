/*
 * Builds the plugin list for management screens by merging the catalog's discovered descriptors
 * with stored InstalledPlugin rows, setup state, integrity checks and licence evaluation, and
 * changes or removes those rows. Enabling runs its checks in a fixed order (catalog lookup, state,
 * package integrity, licence), and each refusal returns a failed Result instead of throwing.
 * Enable and disable only store the flag and never change the catalog's loaded state, so the
 * listing reports RestartRequired while the two disagree. Deletion removes an unloaded plugin's
 * directory at once; otherwise it writes a marker file and disables the plugin.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Web.Modules;
using Zenvavel.Framework.Web.Plugins;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Plugins.Domain;
using Zenvavel.Platform.Features.Plugins.Models;

namespace Zenvavel.Platform.Features.Plugins.Services;

public sealed class PluginManagementService
{
    private readonly IPluginCatalog _catalog;
    private readonly IPluginSetupState _setupState;
    /// <summary>
    /// One context serves every method here, and each helper calls SaveChangesAsync itself, so a
    /// single operation can save more than once.
    /// </summary>
    private readonly PlatformDbContext _dbContext;
    private readonly IExtensionLicenseGate _licenseGate;
    private readonly IActivityLogger _activityLogger;

    public PluginManagementService(IPluginCatalog catalog, IPluginSetupState setupState, PlatformDbContext dbContext, IExtensionLicenseGate licenseGate, IActivityLogger activityLogger)
    {
        _catalog = catalog;
        _setupState = setupState;
        _dbContext = dbContext;
        _licenseGate = licenseGate;
        _activityLogger = activityLogger;
    }

    public async Task<IReadOnlyList<PluginListItem>> GetListAsync(CancellationToken cancellationToken = default)
    {
        // Rows are keyed without regard to case, so a descriptor id that differs from its row only
        // by case still matches. Two rows whose ids differ only by case make ToDictionaryAsync
        // throw.
        var rows = await _dbContext.Set<InstalledPlugin>().AsNoTracking()
            .ToDictionaryAsync(row => row.PluginId, StringComparer.OrdinalIgnoreCase, cancellationToken)
            .ConfigureAwait(false);
        // The catalog drives the list: a row with no descriptor never appears, and a descriptor
        // with no row shows as disabled with a null InstalledOnUtc.
        return _catalog.Plugins.Select(descriptor =>
            {
                rows.TryGetValue(descriptor.Id, out var row);
                var enabled = row?.IsEnabled ?? false;
                // The licence is evaluated for every item on every call, so the list reflects
                // grants as they stand now.
                var licence = _licenseGate.Evaluate(ExtensionKind.Plugin, descriptor.Id, descriptor.LicenseTier,
                    descriptor.Distribution);
                return new PluginListItem
                {
                    Id = descriptor.Id,
                    DisplayName = descriptor.DisplayName,
                    Version = descriptor.Version,
                    Author = descriptor.Author,
                    Description = descriptor.Description,
                    State = descriptor.State,
                    Error = descriptor.Error,
                    Dependencies = descriptor.Dependencies,
                    IsEnabled = enabled,
                    IsLoaded = descriptor.IsLoaded,
                    Integrity = PluginIntegrityVerifier.Verify(descriptor),
                    RestartRequired = RestartRequired(enabled, descriptor.State),
                    InstalledOnUtc = row?.InstalledOnUtc,
                    PendingDeletion = IsPendingDeletion(descriptor),
                    SettingsUrl = descriptor.SettingsUrl,
                    SetupUrl = descriptor.SetupUrl,
                    SetupComplete = _setupState.IsComplete(descriptor.Id),
                    LicenseTier = descriptor.LicenseTier,
                    Distribution = descriptor.Distribution,
                    IsLicensed = licence.IsGranted,
                    LicenseRefusal = licence.Reason,
                    LicenseSource = licence.Grant?.Source,
                    LicenseExpiresAtUtc = licence.Grant?.ExpiresAtUtc
                };
            })
            .OrderBy(item => item.DisplayName, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    ///     Enables a plugin. Its contributions take effect after an application restart.
    /// </summary>
    public async Task<Result> EnableAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        var descriptor = _catalog.Find(pluginId);
        if (descriptor is null)
        {
            return Result.Failure(new Error("plugin.not_found", "افزونه یافت نشد."));
        }

        // Failed, Available and Loaded plugins pass this check and go on to the integrity and
        // licence checks.
        if (descriptor.State is PluginState.Invalid or PluginState.Incompatible)
        {
            return Result.Failure(new Error("plugin.not_enableable", $"این افزونه قابل فعال‌سازی نیست: {descriptor.Error}"));
        }

        // A tampered package must not be switched on, whatever else it satisfies.
        if (PluginIntegrityVerifier.Verify(descriptor) == PluginIntegrity.Invalid)
        {
            await _activityLogger.LogAsync("plugin.enable.blocked", "Plugin", pluginId, "SHA-256 mismatch")
                .ConfigureAwait(false);
            return Result.Failure(new Error("plugin.integrity", "هش SHA-256 افزونه با مقدار اعلام‌شده مطابقت ندارد؛ فعال‌سازی متوقف شد."));
        }

        // Paid plugins: refuse until a valid licence is registered (47).
        var licence = _licenseGate.Evaluate(ExtensionKind.Plugin, descriptor.Id, descriptor.LicenseTier,
            descriptor.Distribution);
        // The refusal reason is written to the activity log as is, and the caller gets the text
        // from ExtensionGrantRefusals.Describe.
        if (!licence.IsGranted)
        {
            await _activityLogger.LogAsync("plugin.enable.blocked", "Plugin", pluginId, $"licence: {licence.Reason}")
                .ConfigureAwait(false);
            return Result.Failure(new Error("plugin.license_required",
                ExtensionGrantRefusals.Describe(licence.Reason)));
        }

        // The flag is saved before the success entry is logged, so if the save throws, nothing is
        // logged and the exception reaches the caller.
        await SetEnabledAsync(descriptor, enabled: true, cancellationToken).ConfigureAwait(false);
        await _activityLogger.LogAsync("plugin.enabled", "Plugin", pluginId).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Disabling skips the integrity and licence checks, and through SetEnabledAsync it creates a
    /// row for a plugin that has none.
    /// </summary>
    public async Task<Result> DisableAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        var descriptor = _catalog.Find(pluginId);
        if (descriptor is null)
        {
            return Result.Failure(new Error("plugin.not_found", "افزونه یافت نشد."));
        }

        await SetEnabledAsync(descriptor, enabled: false, cancellationToken).ConfigureAwait(false);
        await _activityLogger.LogAsync("plugin.disabled", "Plugin", pluginId).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    ///     Switches several plugins off as one unit (64). The grouped views fan out to one request per plugin,
    ///     and that machinery exists only so a set runs partially — which a set that has to come off together
    ///     must not.
    /// </summary>
    public async Task<Result> DisableManyAsync(IReadOnlyCollection<string> pluginIds, CancellationToken cancellationToken = default)
    {
        if (pluginIds is null || pluginIds.Count == 0)
        {
            return Result.Success();
        }

        // Ids that differ only by case collapse here. Only ids that already have rows are
        // affected, and unlike DisableAsync no rows are created. Example: ["a", "A", "b"] becomes
        // {a, b}; if only a has a row, one flag changes and the log reads "1 plugin(s)".
        var idSet = pluginIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = await _dbContext.Set<InstalledPlugin>()
            .Where(row => idSet.Contains(row.PluginId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var row in rows)
        {
            row.IsEnabled = false;
        }

        // Every changed flag goes through one SaveChangesAsync. Rows that were already disabled
        // still count toward the logged total.
        if (rows.Count > 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await _activityLogger.LogAsync("plugin.disabled.bulk", "Plugin", null, $"{rows.Count} plugin(s)")
                .ConfigureAwait(false);
        }

        return Result.Success();
    }

    public async Task<Result> DeleteAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        var descriptor = _catalog.Find(pluginId);
        if (descriptor is null)
        {
            // Nothing on disk loaded this id; just drop any leftover record.
            _setupState.Reset(pluginId);
            // Success is returned even when no row existed, so deleting an unknown id is not an
            // error.
            await RemoveRowAsync(pluginId, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }

        var directory = descriptor.Directory;
        // This failure returns before setup state or the row is touched.
        if (string.IsNullOrEmpty(directory))
        {
            return Result.Failure(new Error("plugin.no_directory", "مسیر افزونه مشخص نیست."));
        }

        if (!descriptor.IsLoaded)
        {
            try
            {
                // Setup progress leaves the nested Setup/<id>/ directory, so it has to go too.
                _setupState.Reset(pluginId);
                if (Directory.Exists(directory))
                {
                    // Only IOException is caught below; an UnauthorizedAccessException from here
                    // propagates. If a locked file interrupts the delete, part of the tree may
                    // already be gone when the deferred path runs.
                    Directory.Delete(directory, recursive: true);
                }

                // The row goes only after the directory has been deleted, so a failed delete
                // leaves the record in place.
                await RemoveRowAsync(pluginId, cancellationToken).ConfigureAwait(false);
                await _activityLogger.LogAsync("plugin.deleted", "Plugin", pluginId).ConfigureAwait(false);
                return Result.Success();
            }
            catch (IOException)
            {
                // A file is still locked; fall through to the deferred path.
            }
        }

        // The assembly is in use. Settings go now so an immediate Install starts fresh
        // instead of silently adopting the old configuration.
        _setupState.Reset(pluginId);
        FlagForDeletion(directory, descriptor.Id);
        // The row is kept, or created, so the plugin stays listed as disabled until the directory
        // is actually removed.
        await SetEnabledAsync(descriptor, enabled: false, cancellationToken).ConfigureAwait(false);
        await _activityLogger.LogAsync("plugin.delete.pending", "Plugin", pluginId).ConfigureAwait(false);
        return Result.Success();
    }

    private static bool IsPendingDeletion(PluginDescriptor descriptor)
    {
        return !string.IsNullOrEmpty(descriptor.Directory) && ModuleMarkers.IsPendingDelete(descriptor.Directory);
    }

    private static void FlagForDeletion(string directory, string pluginId)
    {
        try
        {
            // The plugin id is the file's content. A directory that no longer exists raises
            // DirectoryNotFoundException, which is an IOException, so that case is swallowed too.
            File.WriteAllText(Path.Combine(directory, ".pending-delete"), pluginId);
        }
        catch (IOException)
        {
            // Best effort; removal after restart simply will not happen.
        }
    }

    /// <summary>
    /// Removes at most the first matching row and skips the save when there is nothing to remove.
    /// </summary>
    private async Task RemoveRowAsync(string pluginId, CancellationToken cancellationToken)
    {
        var row = await _dbContext.Set<InstalledPlugin>()
            .FirstOrDefaultAsync(item => item.PluginId == pluginId, cancellationToken).ConfigureAwait(false);
        if (row is not null)
        {
            _dbContext.Set<InstalledPlugin>().Remove(row);
            await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Works as an upsert. A new row takes the descriptor's version and the current time, while an
    /// existing row keeps its stored Version and InstalledOnUtc.
    /// </summary>
    private async Task SetEnabledAsync(PluginDescriptor descriptor, bool enabled, CancellationToken cancellationToken)
    {
        var row = await _dbContext.Set<InstalledPlugin>()
            .FirstOrDefaultAsync(item => item.PluginId == descriptor.Id, cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            row = new InstalledPlugin
            {
                PluginId = descriptor.Id,
                Version = descriptor.Version,
                InstalledOnUtc = DateTimeOffset.UtcNow
            };
            _dbContext.Set<InstalledPlugin>().Add(row);
        }

        row.IsEnabled = enabled;
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static bool RestartRequired(bool enabled, PluginState state)
    {
        // && binds tighter than ||. Enabled with Available gives true (switched on, not loaded
        // yet), and disabled with Loaded gives true. Enabled with Loaded, and any other state such
        // as Failed, gives false.
        return enabled && state == PluginState.Available || !enabled && state == PluginState.Loaded;
    }
}
