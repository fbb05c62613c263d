/*
 * Serves a read-only JSON list of the terms in one taxonomy, picked by its system name from the
 * query string (default "category"), in the request's current culture. It first resolves the
 * taxonomy id and answers not found when no definition has that name. It then reads that
 * taxonomy's terms ordered by display order and pairs each with its translation for the culture.
 */
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Taxonomy.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Taxonomy.Api;

public sealed record TermApiItem(Guid Id, string Name, string Slug, Guid? ParentId, int DisplayOrder, bool IsDefault);

[ZenvavelApiGroup("core")]
[Route("api/core/categories")]
public sealed class TaxonomyApiController : ZenvavelApiControllerBase
{
    private readonly PlatformDbContext _dbContext;

    public TaxonomyApiController(PlatformDbContext dbContext) => _dbContext = dbContext;

    [HttpGet("")]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<TermApiItem>>), StatusCodes.Status200OK)]
    public async Task<IActionResult> List([FromQuery] string taxonomy = "category", CancellationToken cancellationToken = default)
    {
        var culture = CurrentCulture;
        var taxonomyId = await _dbContext.Set<TaxonomyDefinition>().AsNoTracking()
            .Where(definition => definition.SystemName == taxonomy)
            .Select(definition => (Guid?)definition.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (taxonomyId is null)
        {
            return ApiNotFound("دسته\u200Cبندی موردنظر یافت نشد.");
        }

        var terms = await _dbContext.Set<Term>().AsNoTracking()
            .Where(term => term.TaxonomyId == taxonomyId)
            .OrderBy(term => term.DisplayOrder)
            .SelectMany(term => term.Translations.Where(translation => translation.Culture == culture), (term, translation) => new TermApiItem(term.Id, translation.Name, translation.Slug, term.ParentId, term.DisplayOrder, term.IsDefault))
            .ToListAsync(cancellationToken);
        return ApiOk<IReadOnlyList<TermApiItem>>(terms);
    }
}
