using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Domain;

namespace Zenvavel.Platform.Content.Services;

/// <summary>
/// Turns a page's or post's posted header/footer choice into one that can be stored: a named choice must name
/// a live layout part of the same kind, and every other mode keeps no part id. Also lists the parts editors
/// choose from.
/// </summary>
public sealed class ContentLayoutChoiceNormalizer(PlatformDbContext dbContext)
{
    public async Task<Result<SiteLayoutPartChoice>> NormalizeAsync(
        SiteLayoutPartMode mode,
        Guid? partId,
        SiteLayoutPartKind kind,
        CancellationToken cancellationToken = default)
    {
        switch (mode)
        {
            case SiteLayoutPartMode.Inherit:
            case SiteLayoutPartMode.None:
                return Result.Success(new SiteLayoutPartChoice(mode, null));
            case SiteLayoutPartMode.Named when partId is { } id && id != Guid.Empty:
                // The site and soft-delete query filters keep other sites' and deleted parts out.
                var exists = await dbContext.Set<LayoutPart>()
                    .AsNoTracking()
                    .AnyAsync(part => part.Id == id && part.Kind == kind, cancellationToken)
                    .ConfigureAwait(false);
                return exists
                    ? Result.Success(new SiteLayoutPartChoice(mode, id))
                    : Result.Failure<SiteLayoutPartChoice>(Missing(kind));
            default:
                return Result.Failure<SiteLayoutPartChoice>(Missing(kind));
        }
    }

    public async Task<IReadOnlyList<SiteLayoutPartOption>> GetOptionsAsync(CancellationToken cancellationToken = default)
        => await dbContext.Set<LayoutPart>()
            .AsNoTracking()
            .OrderBy(part => part.Kind)
            .ThenBy(part => part.Name)
            .Select(part => new SiteLayoutPartOption(part.Id, part.Kind, part.Name))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

    private static Error Missing(SiteLayoutPartKind kind)
        => kind == SiteLayoutPartKind.Header
            ? new Error("layout.header_part", "سرصفحهٔ انتخاب‌شده یافت نشد.")
            : new Error("layout.footer_part", "پاصفحهٔ انتخاب‌شده یافت نشد.");
}
