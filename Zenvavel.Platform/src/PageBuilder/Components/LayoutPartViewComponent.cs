/*
 * Renders one stored header or footer part through its view, first queuing the page-builder assets
 * it needs. Core and token assets are always queued, and effect assets only when the part's nodes
 * use effects.
 */
namespace Zenvavel.Platform.Features.PageBuilder.Components;

using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>Renders one header or footer, from cache.</summary>
[ViewComponent(Name = "LayoutPart")]
public sealed class LayoutPartViewComponent(
    LayoutPartReader reader,
    IClientAssetQueue assets,
    ISettingsService settings,
    IFontFamilyRegistry fonts) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(Guid partId, SiteLayoutPartKind kind)
    {
        var part = await reader.GetAsync(partId, HttpContext.RequestAborted);
        // A missing part, or one whose stored kind differs from the requested kind, renders empty
        // content instead of throwing; for example, a footer id requested as a header yields
        // nothing.
        if (part is null || part.Kind != kind)
        {
            return Content(string.Empty);
        }

        PageBuilderAssets.RequireCore(assets);
        await PageBuilderAssets.RequireTokensAsync(assets, settings, fonts, HttpContext.RequestAborted);

        if (PageBuilderEffects.HasAny(part.Nodes))
        {
            PageBuilderAssets.RequireEffects(assets);
        }

        return View(new LayoutPartRenderModel(partId, kind, part.Nodes, new PageBuilderRenderContext(false, false)));
    }
}

/// <summary>Input for the layout-part view component.</summary>
public sealed record LayoutPartRenderModel(
    Guid PartId,
    SiteLayoutPartKind Kind,
    IReadOnlyList<PageBuilderNode> Nodes,
    PageBuilderRenderContext Context);
