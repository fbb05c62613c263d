namespace Zenvavel.Platform.Features.PageBuilder.Components;

using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>Renders one shared block, from cache, as a fragment (what the preview frame shows).</summary>
[ViewComponent(Name = "PageBuilderBlock")]
public sealed class PageBuilderBlockViewComponent(
    BlockReader reader,
    IClientAssetQueue assets,
    ISettingsService settings,
    IFontFamilyRegistry fonts) : ViewComponent
{
    /// <summary>
    /// The effects script is queued only when some node uses an effect, so plain blocks load core
    /// styles and tokens alone.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync(Guid blockId)
    {
        // The request's abort token cancels the read and token loading when the client goes away.
        var nodes = await reader.GetNodesAsync(blockId, HttpContext.RequestAborted);

        // The fragment is never composed into the browsing surface, which would otherwise carry
        // the assets. It must be self-sufficient, or the preview frame shows bare markup.
        PageBuilderAssets.RequireCore(assets);
        await PageBuilderAssets.RequireTokensAsync(assets, settings, fonts, HttpContext.RequestAborted);

        if (PageBuilderEffects.HasAny(nodes))
        {
            PageBuilderAssets.RequireEffects(assets);
        }

        // Both render flags false: the fragment renders as a plain, non-editing surface.
        return View(new PageBuilderBlockRenderModel(nodes, new PageBuilderRenderContext(false, false)));
    }
}

/// <summary>Input for the block view component.</summary>
public sealed record PageBuilderBlockRenderModel(
    IReadOnlyList<PageBuilderNode> Nodes,
    PageBuilderRenderContext Context);
