/*
 * Applies the ASP.NET Core Identity policy. Accounts may share an email but must be confirmed
 * before sign-in. Passwords need 8+ characters with a digit, lower- and upper-case letters and a
 * symbol (Passw0rd! passes). Five failed attempts lock any user, new ones included, for 15
 * minutes.
 */
using System;
using Microsoft.AspNetCore.Identity;

namespace Zenvavel.Platform.Features.Identity;

public static class IdentityOptionsSetup
{
    public static void Configure(IdentityOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        options.User.RequireUniqueEmail = false;
        options.SignIn.RequireConfirmedAccount = true;

        options.Password.RequiredLength = 8;
        options.Password.RequireDigit = true;
        options.Password.RequireLowercase = true;
        options.Password.RequireUppercase = true;
        options.Password.RequireNonAlphanumeric = true;

        options.Lockout.MaxFailedAccessAttempts = 5;
        options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
        options.Lockout.AllowedForNewUsers = true;
    }
}
