/*
 * Gives MVC and Razor views access to the asset resolver through IUrlHelper and IHtmlHelper,
 * taking IAssetUrlResolver from the current request's services on each call. The Asset variants
 * return the fingerprinted address via Url, and the RawAsset variants return the unfingerprinted
 * address via RawUrl.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Assets;

public static class AssetUrlHelperExtensions
{
    public static string Asset(this IUrlHelper url, string logicalPath)
    {
        ArgumentNullException.ThrowIfNull(url);

        // GetRequiredService throws if no IAssetUrlResolver is registered, so these helpers work
        // only once the asset services are in the container.
        return url.ActionContext.HttpContext.RequestServices.GetRequiredService<IAssetUrlResolver>().Url(logicalPath);
    }

    public static string RawAsset(this IUrlHelper url, string logicalPath)
    {
        ArgumentNullException.ThrowIfNull(url);

        return url.ActionContext.HttpContext.RequestServices.GetRequiredService<IAssetUrlResolver>().RawUrl(logicalPath);
    }

    public static string Asset(this IHtmlHelper html, string logicalPath)
    {
        ArgumentNullException.ThrowIfNull(html);

        return html.ViewContext.HttpContext.RequestServices.GetRequiredService<IAssetUrlResolver>().Url(logicalPath);
    }

    public static string RawAsset(this IHtmlHelper html, string logicalPath)
    {
        ArgumentNullException.ThrowIfNull(html);

        return html.ViewContext.HttpContext.RequestServices.GetRequiredService<IAssetUrlResolver>().RawUrl(logicalPath);
    }
}
