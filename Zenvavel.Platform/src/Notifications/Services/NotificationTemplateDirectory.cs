/*
 * Lists one entry per template key for display, collapsing the culture variants of each key into a
 * single item and sorting the result by subject.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Notifications.Domain;

namespace Zenvavel.Platform.Features.Notifications.Services;

public sealed class NotificationTemplateDirectory(PlatformDbContext dbContext) : INotificationTemplateDirectory
{
    public async Task<IReadOnlyList<NotificationTemplateDirectoryItem>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The database orders rows by key, then culture. GroupBy keeps that order, so each group's
        // First is the culture that sorts lowest for that key.
        var templates = await dbContext.Set<NotificationTemplate>()
            .AsNoTracking()
            .OrderBy(template => template.Key)
            .ThenBy(template => template.Culture)
            .Select(template => new NotificationTemplateDirectoryItem(template.Key, template.Subject, template.Culture))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Grouping ignores case, so "Welcome" and "welcome" merge into one entry. The final order
        // compares subjects with the current culture's comparer.
        return
        [
            .. templates
                .GroupBy(template => template.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(template => template.Subject, StringComparer.CurrentCulture),
        ];
    }
}
