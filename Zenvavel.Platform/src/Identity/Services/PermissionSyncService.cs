/*
 * Reconciles the Permissions table with the in-code permission catalog. It loads all rows once,
 * keyed by system name ignoring case, adds rows for undeclared names, rewrites display name and
 * category where they differ, and saves in one call only if something changed. The returned names
 * feed default-role seeding, so only the run that creates a permission reports it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

internal sealed class PermissionSyncService
{
    private readonly PlatformDbContext _db;
    private readonly IPermissionCatalog _catalog;
    private readonly ILogger<PermissionSyncService> _logger;

    public PermissionSyncService(
        PlatformDbContext dbContext,
        IPermissionCatalog catalog,
        ILogger<PermissionSyncService> logger)
    {
        _db = dbContext;
        _catalog = catalog;
        _logger = logger;
    }

    /// <summary>
    /// Creates permission rows for declared permissions that do not exist yet,
    /// refreshes display names/categories of existing ones, and returns the set
    /// of permission names that were newly created (for default-role assignment).
    /// Permissions are never deleted.
    /// </summary>
    public async Task<IReadOnlySet<string>> SyncAsync(CancellationToken cancellationToken = default)
    {
        var declared = _catalog.All;
        // An empty catalog returns at once without reading the table, so nothing is added or
        // updated.
        if (declared.Count == 0)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var existing = await _db.Permissions
            .ToDictionaryAsync(p => p.SystemName, StringComparer.OrdinalIgnoreCase, cancellationToken)
            .ConfigureAwait(false);

        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var updated = 0;

        foreach (var definition in declared)
        {
            // The lookup ignores case, so a declared name that differs from a stored row only in
            // case updates that row rather than adding another.
            if (!existing.TryGetValue(definition.Name, out var row))
            {
                _db.Permissions.Add(new Permission
                {
                    SystemName = definition.Name,
                    DisplayName = definition.DisplayName,
                    Category = definition.Category,
                });
                added.Add(definition.Name);
                continue;
            }

            if (row.DisplayName != definition.DisplayName || row.Category != definition.Category)
            {
                row.DisplayName = definition.DisplayName;
                row.Category = definition.Category;
                updated++;
            }
        }

        // Skipping the save when nothing differs keeps repeated startups free of writes and log
        // lines; for example, 3 new permissions and 1 renamed one log "3 added, 1 updated".
        if (added.Count > 0 || updated > 0)
        {
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Permission catalog synced: {Added} added, {Updated} updated.",
                added.Count,
                updated);
        }

        return added;
    }
}
