using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Settings.Domain;

namespace Zenvavel.Platform.Features.Settings.Services;

internal sealed partial class SettingsService
{
	/// <summary>The row key of a settings document: its type name, which also keys its cache entry.</summary>
	private static string SettingKey(string name)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(name);
		return name;
	}

	/// <summary>The settings rows of <paramref name="siteId"/>, read by site id rather than through the ambient site filter.</summary>
	private static IQueryable<Setting> Rows(PlatformDbContext context, int siteId) =>
		context.Set<Setting>().AcrossSites().Where(setting => EF.Property<int>(setting, ISiteScoped.SiteId) == siteId);

	/// <summary>The current site's settings rows.</summary>
	private IQueryable<Setting> Rows() => Rows(dbContext, siteContext.SiteId);

	/// <summary>The version stored for <paramref name="key"/> now, read past the tracked copy.</summary>
	private Task<int> GetVersionInternalAsync(string key, CancellationToken cancellationToken) =>
		Rows().AsNoTracking().Where(setting => setting.Key == key).Select(setting => setting.Version).FirstOrDefaultAsync(cancellationToken);
}
