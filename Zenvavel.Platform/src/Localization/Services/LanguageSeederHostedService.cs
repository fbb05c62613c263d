/*
 * At host start, inserts two starter languages, but only when the language table is empty, so
 * restarts add no duplicates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Localization.Domain;

namespace Zenvavel.Platform.Features.Localization.Services;

internal sealed class LanguageSeederHostedService : IHostedService
{
    private readonly IServiceProvider serviceProvider;

    public LanguageSeederHostedService(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The hosted service resolves PlatformDbContext inside its own scope, which is disposed
        // when StartAsync ends.
        await using var scope = serviceProvider.CreateAsyncScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
        var languages = dbContext.Set<Language>();
        // Any existing row, enabled or not, skips seeding entirely.
        if (await languages.AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // fa-IR is flagged default and first in display order, matching the fallback entry
        // CultureContext uses when no languages are enabled.
        languages.Add(new Language { Code = "fa-IR", Name = "Persian", NativeName = "فارسی", IsRtl = true, IsDefault = true, DisplayOrder = 0 });
        languages.Add(new Language { Code = "en-US", Name = "English", NativeName = "English", IsRtl = false, IsDefault = false, DisplayOrder = 1 });
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// No cleanup is needed.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
