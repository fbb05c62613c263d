/*
 * Wires the page-builder feature into dependency injection. Permission, portable-resource,
 * admin-menu and font providers are registered as singletons whatever the configuration; the
 * data-backed services are added as scoped registrations only when a connection string exists.
 * Several interfaces receive more than one implementation, and two interfaces resolve to the same
 * scoped PageBuilderService.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Platform.Features.PageBuilder.Services;

namespace Zenvavel.Platform.Features.PageBuilder;

internal sealed class PageBuilderRegistrar : IFeatureRegistrar
{
	public void Register(IZenvavelBuilder zenvavel)
	{
		// These singletons come before the connection-string check, so they are registered even
		// when the data services are not.
		zenvavel.Services.AddSingleton<IPermissionProvider, PageBuilderPermissionProvider>();
		zenvavel.Services.AddSingleton<IPortableResourceProvider, Services.TemplatePortableResourceProvider>();
		zenvavel.Services.AddSingleton<IPortableResourceProvider, Services.LayoutPartPortableResourceProvider>();
		zenvavel.Services.AddSingleton<IAdminMenuProvider, PageBuilderAdminMenuProvider>();
		zenvavel.Services.AddSingleton<IFontFamilyProvider, Services.CoreFontProvider>();

		// Without the "zenvavel" connection string the registrar stops here, so none of the data
		// services below are registered.
		if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
			return;

		zenvavel.Services.AddScoped<Services.PageDocumentValidator>();
		zenvavel.Services.AddScoped<Services.PageDocumentReader>();
		zenvavel.Services.AddScoped<Services.PageBuilderService>();
		zenvavel.Services.AddScoped<IRevisionPinProvider, Services.PageBuilderRevisionPinProvider>();
		zenvavel.Services.AddScoped<Services.BlockService>();
		zenvavel.Services.AddScoped<Services.BlockReader>();
		zenvavel.Services.AddScoped<IWidgetLookupProvider, Services.BlockLookupProvider>();
		zenvavel.Services.AddScoped<Services.LayoutPartService>();
		zenvavel.Services.AddScoped<Services.LayoutPartReader>();
		zenvavel.Services.AddScoped<ISiteLayoutPartCatalog, Services.SiteLayoutPartCatalog>();
		zenvavel.Services.AddScoped<Services.PageBuilderCssCompiler>();
		zenvavel.Services.AddScoped<Services.TemplateService>();
		// Two IPortableResourceHandler registrations are added, mirroring the two
		// IPortableResourceProvider singletons for templates and layout parts.
		zenvavel.Services.AddScoped<IPortableResourceHandler, Services.TemplatePortableHandler>();
		zenvavel.Services.AddScoped<IPortableResourceHandler, Services.LayoutPartPortableHandler>();
		// Factory registrations forward both interfaces to the concrete PageBuilderService, so
		// within one scope they and the concrete type share a single instance instead of creating
		// separate ones.
		zenvavel.Services.AddScoped<IPageBuilderContentAccessor>(provider => provider.GetRequiredService<Services.PageBuilderService>());
		zenvavel.Services.AddScoped<IPageBuilderLifecycle>(provider => provider.GetRequiredService<Services.PageBuilderService>());
		zenvavel.Services.AddScoped<IPageBuilderBlockCatalog, Services.PageBuilderBlockCatalog>();
		zenvavel.Services.AddScoped<IPageBuilderContentSummarizer, Services.PageBuilderContentSummarizer>();
	}
}
