/*
 * Reads the names of all roles without change tracking and returns them in ascending order,
 * leaving out roles whose name is null.
 */
using Microsoft.EntityFrameworkCore;

using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

internal sealed class RoleDirectory : IRoleDirectory {
    private readonly PlatformDbContext dbContext;

    public RoleDirectory(PlatformDbContext dbContext) {
        this.dbContext = dbContext;
    }

    public async Task<IReadOnlyList<string>> GetRoleNamesAsync(CancellationToken cancellationToken = default) {
        // The null filter runs inside the query, so the null-forgiving projection after it never
        // yields a null name.
        return await dbContext.Set<AppRole>().AsNoTracking().Where(role => role.Name != null)
                              .OrderBy(role => role.Name).Select(role => role.Name!)
                              .ToListAsync(cancellationToken).ConfigureAwait(false);
    }
}
