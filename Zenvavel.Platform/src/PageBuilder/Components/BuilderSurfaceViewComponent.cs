/*
 * Renders a builder surface's stored document. It finds the provider registered for the surface
 * id, loads the document for the key and parses its JSON into nodes. It then queues client assets
 * and passes a render model to the view. Core and token assets are queued whenever rendering goes
 * ahead, effect assets only in edit mode or when a node has effects, and canvas assets only in
 * edit mode. An unknown surface renders as empty content, and so does an empty or unreadable
 * document outside edit mode.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Builder;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Platform.Assets;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;
using Zenvavel.Platform.Features.PageBuilder.Settings;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Zenvavel.Platform.Features.PageBuilder.Components;

/// <summary>بدنه رندر کنندهٔ سند یک سطح جعبه\u200Cابزار ابزارک داده\u200Cای.</summary>
[ViewComponent(Name = "BuilderSurface")]
public sealed class BuilderSurfaceViewComponent(
    IBuilderSurfaceRegistry surfaces,
    IClientAssetQueue assets,
    ISettingsService settings,
    IFontFamilyRegistry fonts) : ViewComponent
{
    /// <summary>رندر زنده سند سطح. در حالت ویرایش، سطح خالی هم ظاهر می\u200Cشود.</summary>
    public async Task<IViewComponentResult> InvokeAsync(
        string surfaceId,
        string key,
        bool preview = false,
        bool editMode = false)
    {
        // An unregistered surface id gives empty content rather than an error, and nothing is
        // loaded or queued.
        if (surfaces.Find(surfaceId) is not IBuilderSurfaceProvider provider)
        {
            return Content(string.Empty);
        }

        var document = await provider.LoadAsync(key, HttpContext.RequestAborted);
        // A null document and a null DocumentJson both reach Parse as null and come back as an
        // empty list.
        var nodes = Parse(document?.DocumentJson);
        // Edit mode goes on with zero nodes, so an empty surface still appears for editing;
        // outside edit mode nothing is emitted.
        if (nodes.Count == 0 && !editMode)
        {
            return Content(string.Empty);
        }

        // Assets are queued only after the empty check, so a surface that renders nothing adds no
        // styles or scripts.
        PageBuilderAssets.RequireCore(assets);
        await PageBuilderAssets.RequireTokensAsync(assets, settings, fonts, HttpContext.RequestAborted);
        if (editMode || PageBuilderEffects.HasAny(nodes))
        {
            PageBuilderAssets.RequireEffects(assets);
        }

        if (editMode)
        {
            PageBuilderAssets.RequireCanvas(assets);
        }

        return View(new BuilderSurfaceRenderModel(surfaceId, key, nodes, new PageBuilderRenderContext(preview, editMode)));
    }

    /// <summary>استخراج امن گره\u200Cهای سند.</summary>
    private static IReadOnlyList<PageBuilderNode> Parse(string? documentJson)
    {
        if (string.IsNullOrWhiteSpace(documentJson))
        {
            return Array.Empty<PageBuilderNode>();
        }

        try
        {
            // A JSON null literal, or a document whose Nodes is null, falls back to an empty list;
            // only JsonException is caught, so other exceptions still propagate.
            return JsonSerializer.Deserialize(documentJson, PageBuilderJsonContext.Default.PageBuilderDocument)?.Nodes
                ?? new List<PageBuilderNode>();
        }
        catch (JsonException)
        {
            return Array.Empty<PageBuilderNode>();
        }
    }
}

/// <summary>بدنه نمای رندر سطح الگوی صفحه\u200Cساز.</summary>
public sealed record BuilderSurfaceRenderModel(string SurfaceId, string Key, IReadOnlyList<PageBuilderNode> Nodes, PageBuilderRenderContext Context);
