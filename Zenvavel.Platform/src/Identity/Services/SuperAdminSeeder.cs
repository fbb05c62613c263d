/*
 * Makes the SuperAdmin role exist with its system flag, and does so idempotently. If the role is
 * missing it is created with the flag already set; if it exists, it is written only when the flag
 * is off. Any failed IdentityResult becomes an InvalidOperationException.
 */
using Microsoft.AspNetCore.Identity;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Keeps the SuperAdmin system role present at every start. The permission checker lets the role through
/// every check; the installer assigns it to the first administrator.
/// </summary>
internal sealed class SuperAdminSeeder(RoleManager<AppRole> roleManager, ILogger<SuperAdminSeeder> logger)
{
    public const string RoleName = "SuperAdmin";

    public async Task SeedAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The lookup is by name, so an existing role called SuperAdmin is adopted and its flag
        // raised, never duplicated.
        var role = await roleManager.FindByNameAsync(RoleName).ConfigureAwait(false);
        if (role is null)
        {
            Ensure(await roleManager.CreateAsync(new AppRole(RoleName)
            {
                Description = "دسترسی کامل به سیستم. از تمام بررسی‌های مجوز عبور می‌کند.",
                IsSystemRole = true,
            }).ConfigureAwait(false));
            logger.LogInformation("Created the {Role} system role.", RoleName);
            // A freshly created role already carries IsSystemRole, so the update branch below is
            // not needed.
            return;
        }

        // A role that is already flagged causes no write, so repeated starts leave the store
        // untouched.
        if (!role.IsSystemRole)
        {
            role.IsSystemRole = true;
            Ensure(await roleManager.UpdateAsync(role).ConfigureAwait(false));
        }
    }

    private static void Ensure(IdentityResult result)
    {
        if (!result.Succeeded)
        {
            // Joins every Identity error description with "; " so all reasons appear in one
            // message.
            throw new InvalidOperationException(
                $"Seeding the {RoleName} role failed: {string.Join("; ", result.Errors.Select(error => error.Description))}");
        }
    }
}
