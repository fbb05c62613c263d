/*
 * Renders a page builder document and its individual nodes. The page component reads a cached
 * document for a version and page and queues the shared core and token assets. In edit mode, or
 * when any node has effects, it also queues the effect assets, then passes the document with a
 * render context to its view. The node component picks a view from the node's type and builds the
 * node's CSS classes and effect markup first. PageBuilderAssets holds the asset steps shared with
 * the surface component and adds each asset under a fixed id.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Platform.Assets;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;

namespace Zenvavel.Platform.Features.PageBuilder.Components;

/// <summary>رندر معماری صفحه از سند معتبر صفحه\u200Cساز.</summary>
[ViewComponent(Name = "PageDocument")]
public sealed class PageDocumentViewComponent(PageDocumentReader reader, IClientAssetQueue assets, ISettingsService settings, IFontFamilyRegistry fonts) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(Guid versionId, Guid pageId, bool preview = false, bool editMode = false)
    {
        // A null result means nothing to render, so no assets are queued and the output is empty.
        var cached = await reader.GetAsync(versionId, pageId, HttpContext.RequestAborted);
        if (cached is null)
        {
            return Content(string.Empty);
        }

        PageBuilderAssets.RequireCore(assets);
        await PageBuilderAssets.RequireTokensAsync(assets, settings, fonts, HttpContext.RequestAborted);

        // Effects are loaded in edit mode even when no node uses them yet.
        if (editMode || PageBuilderEffects.HasAny(cached.Document.Nodes))
        {
            PageBuilderAssets.RequireEffects(assets);
        }

        var context = new PageBuilderRenderContext(preview, editMode);
        return View(new PageDocumentRenderModel(cached.Document, context));
    }
}

/// <summary>رندر یک گره سند صفحه\u200Cساز.</summary>
[ViewComponent(Name = "PageBuilderNode")]
public sealed class PageBuilderNodeViewComponent : ViewComponent
{
    public IViewComponentResult Invoke(PageBuilderNode node, PageBuilderRenderContext context)
    {
        // The class list and effect markup are built before the type check, so they are computed
        // even for a type that renders empty.
        var model = new PageBuilderNodeRenderModel(node, context, PageBuilderCssClassBuilder.Build(node), PageBuilderEffects.Render(node));
        // Matching is exact and case-sensitive; any other value, including null, renders empty
        // content instead of failing.
        return node.Type switch
        {
            "section" => View("Section", model),
            "container" => View("Container", model),
            "column" => View("Column", model),
            "widget" => View("Widget", model),
            "blockRef" => View("BlockRef", model),
            _ => Content(string.Empty)
        };
    }
}

internal static class PageBuilderAssets
{
    public static void RequireCore(IClientAssetQueue assets)
    {
        ZenvavelPublicAssets.RequireCore(assets);
        ZenvavelPublicAssets.RequireBehaviour(assets);
    }

    /// <summary>
    /// Site style settings are read and turned into CSS token text with the font registry on every
    /// call, then queued as the tokens asset.
    /// </summary>
    public static async Task RequireTokensAsync(IClientAssetQueue assets, ISettingsService settings, IFontFamilyRegistry fonts, CancellationToken cancellationToken)
    {
        var siteStyle = await settings.GetAsync<Settings.SiteStyleSettings>(cancellationToken).ConfigureAwait(false);
        ZenvavelPublicAssets.RequireTokens(assets, SiteStyleCssBuilder.Build(siteStyle, fonts));
    }

    public static void RequireEffects(IClientAssetQueue assets)
    {
        assets.AddStyle("zenvavel-pagebuilder-effects-style", "platform:css/zenvavel-effects.css", ClientAssetPosition.Head);
        // Styles go in the head; scripts go at the end of the head with defer, so they run only
        // after the document has been parsed.
        assets.AddScript("zenvavel-pagebuilder-effects-script", "platform:js/zenvavel-effects.js", ClientAssetPosition.HeadEnd, defer: true);
    }

    public static void RequireCanvas(IClientAssetQueue assets)
    {
        assets.AddStyle("zenvavel-pagebuilder-canvas-style", "platform:css/zenvavel-canvas.css", ClientAssetPosition.Head);
        assets.AddScript("zenvavel-pagebuilder-canvas-script", "platform:js/zenvavel-canvas.js", ClientAssetPosition.HeadEnd, defer: true);
    }
}
