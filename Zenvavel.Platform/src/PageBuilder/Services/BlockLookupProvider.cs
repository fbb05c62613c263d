using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Domain;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// Lets widget fields pick a shared block: the stored value is the block id, the label its name.
/// </summary>
internal sealed class BlockLookupProvider(PlatformDbContext dbContext) : IWidgetLookupProvider
{
    public string Source => "platform.page-builder.blocks";

    public async Task<IReadOnlyList<WidgetLookupItem>> SearchAsync(string? search, int take, CancellationToken cancellationToken = default)
    {
        var rows = dbContext.Set<Block>().AsNoTracking();
        // A blank search lists blocks by name; otherwise the trimmed text matches the name.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var value = search.Trim();
            rows = rows.Where(block => block.Name.Contains(value));
        }

        var items = await rows
            .OrderBy(block => block.Name)
            .Take(Math.Clamp(take, 1, 100))
            .Select(block => new { block.Id, block.Name })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return items.Select(block => new WidgetLookupItem(block.Id.ToString(), block.Name)).ToList();
    }

    public async Task<WidgetLookupItem?> FindAsync(string? value, CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(value, out var id))
        {
            return null;
        }

        var name = await dbContext.Set<Block>()
            .AsNoTracking()
            .Where(block => block.Id == id)
            .Select(block => block.Name)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        return name is null ? null : new WidgetLookupItem(id.ToString(), name);
    }
}
