/*
 * BaseUrl and IsProductionOrigin are fixed at construction, so later changes to UpdateOptions do
 * not reach an existing instance.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Resolves the configured update service origin once and reports whether it
/// is the production origin.
/// </summary>
public sealed class UpdateServiceEndpoint : IUpdateServiceEndpoint
{
	public UpdateServiceEndpoint(IOptions<UpdateOptions> options, IHostEnvironment environment)
	{
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(environment);

		BaseUrl = ZenvavelVersionService.ResolveBaseUrl(options.Value.ServiceUrl, false);

		// This is an exact string match apart from letter case, so any other character difference
		// in BaseUrl makes it false.
		IsProductionOrigin = string.Equals(BaseUrl, "https://updates.example", StringComparison.OrdinalIgnoreCase);
	}

	public string BaseUrl { get; }

	public bool IsProductionOrigin { get; }

	public Uri Resolve(string relativePath)
		=> new(new Uri(BaseUrl.TrimEnd('/') + "/", UriKind.Absolute), relativePath.TrimStart('/'));
}
