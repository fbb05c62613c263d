using System.Net;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Backups.Database;
using Zenvavel.Platform.Features.Identity;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class FirstCommitRulesJobTests
{
    [Fact]
    public async Task While_registrations_must_be_confirmed_only_administrator_created_accounts_sign_in()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("chief", "SuperAdmin");
        await platform.SignInAsync("held");
        await using (var scope = platform.Scope(admin))
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            Assert.True((await settings.SaveAsync(new RegistrationConfirmationSettings { Mode = RegistrationConfirmationMode.Required })).IsSuccess);
            Assert.True((await scope.ServiceProvider.GetRequiredService<UserAdminService>().CreateAsync(new UserCreateModel
            {
                UserName = "staff", Email = "staff@example.com", Password = "Passw0rd!Strong",
            })).IsSuccess);
        }

        using var staff = new Browser(platform);
        Assert.DoesNotContain("registration-pending", await staff.SignInAsync("staff"));
        using var held = new Browser(platform);
        Assert.Contains("/admin/account/registration-pending", await held.SignInAsync("held"));
    }

    [Fact]
    public void A_restore_clears_the_tables_a_foreign_key_references_last()
    {
        BackupTable Table(string name) => new("dbo", name, [], 0);
        var (posts, comments, logs) = (Table("Posts"), Table("Comments"), Table("Logs"));
        var snapshot = new BackupSchemaSnapshot([posts, comments, logs], new HashSet<string> { "dbo.Posts" }, new Dictionary<string, string>(), []);

        Assert.Equal([comments, logs, posts], snapshot.OrderTables([posts, comments, logs], includeAllTables: false));
        Assert.Equal([comments, posts], snapshot.OrderTables([posts, comments], includeAllTables: false));
        Assert.False(snapshot.CanTruncate(posts));
    }

    [Fact]
    public async Task An_archive_page_is_titled_by_its_archive()
    {
        await using var platform = new PlatformServices();
        using var answer = await platform.Client.GetAsync("/posts");
        Assert.Contains("<title>همه مطالب", WebUtility.HtmlDecode(await answer.Content.ReadAsStringAsync()));
    }
}
