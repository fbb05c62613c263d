/*
 * Serves a read-only paged list of published pages in the current culture, newest first, wrapped
 * with paging details.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Web.Api;

namespace Zenvavel.Platform.Features.Pages.Api;

[ZenvavelApiGroup("core")]
[Route("api/core/pages")]
public sealed class PagesApiController : ZenvavelApiControllerBase
{
	private readonly Zenvavel.Platform.Data.PlatformDbContext _dbContext;

	public PagesApiController(Zenvavel.Platform.Data.PlatformDbContext dbContext)
	{
		_dbContext = dbContext;
	}

	[HttpGet]
	[ProducesResponseType(typeof(ApiResponse<IReadOnlyList<PageApiItem>>), StatusCodes.Status200OK)]
	public async Task<IActionResult> List(
		[FromQuery] int page = 1,
		[FromQuery] int pageSize = 20,
		CancellationToken cancellationToken = default)
	{
		page = NormalizePage(page);
		pageSize = NormalizePageSize(pageSize, 20, 100);
		var culture = CurrentCulture;

		var query = _dbContext.Set<Domain.Page>()
			.AsNoTracking()
			.Where(item => item.Status == Domain.PageStatus.Published);

		// The total counts every published page regardless of culture, before paging.
		var total = await query.LongCountAsync(cancellationToken);
		// Paging is applied to pages before translations are joined, so a page lacking a
		// translation in this culture drops out and a result may hold fewer than pageSize items;
		// page 3 with size 20 skips 40 pages.
		var items = await query
			.OrderByDescending(item => item.PublishedOnUtc)
			.Skip((page - 1) * pageSize)
			.Take(pageSize)
			.SelectMany(
				item => item.Translations.Where(translation => translation.Culture == culture),
				(item, translation) => new PageApiItem(
					item.Id,
					translation.Title,
					translation.Slug,
					item.PublishedOnUtc))
			.ToListAsync(cancellationToken);

		return ApiOk<IReadOnlyList<PageApiItem>>(items, new ApiPageInfo(page, pageSize, total));
	}
}
