/*
 * Serves the admin editor for registered builder surfaces, where each surface provider lists,
 * loads, saves and resets its own documents by a string key. This controller handles the routing,
 * permission checks and validation. Every per-document action first calls ResolveAsync, which
 * finds the provider, checks the surface's own permission and loads the document, and hands back a
 * ready error result when any step fails. Saved documents are parsed and normalized, checked for
 * the surface's required widgets and re-serialized before the provider stores them. Successful
 * saves and resets are written to the activity log.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Builder;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using System.Text.Json;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>
/// سطوح طرح‌ریز ثبت‌شده در جعبه‌ابزار.
/// هر سطح با همان صفحه‌ساز کلی ویرایش می‌شود و سند مستقل خود را می‌گیرد. مسیر و نماد را
/// سطح می‌دهد.
/// </summary>
[Area("Admin")]
[Route("admin/builder")]
[Guide("admin.builder.surfaces")]
public sealed class BuilderSurfaceController : Controller
{
    private readonly IBuilderSurfaceRegistry _surfaces;
    private readonly IPermissionChecker _permissionChecker;
    private readonly PageDocumentValidator _validator;
    private readonly IActivityLogger _activityLogger;

    public BuilderSurfaceController(
        IBuilderSurfaceRegistry surfaces,
        IPermissionChecker permissionChecker,
        PageDocumentValidator validator,
        IActivityLogger activityLogger)
    {
        _surfaces = surfaces;
        _permissionChecker = permissionChecker;
        _validator = validator;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var items = new List<BuilderSurfaceListItem>();
        foreach (var descriptor in _surfaces.All)
        {
            // A surface is listed only when the user holds its RequiredPermission and the registry
            // returns a provider for its id. Either failure skips the surface silently and does
            // not fail the page.
            if (!await _permissionChecker.IsGrantedAsync(descriptor.RequiredPermission, cancellationToken))
            {
                continue;
            }

            var provider = _surfaces.Find(descriptor.SurfaceId);
            if (provider is null)
            {
                continue;
            }

            // Entries are fetched one surface at a time, in registry order, and only after the
            // permission check passes.
            var entries = await provider.ListAsync(cancellationToken);
            items.Add(new BuilderSurfaceListItem(descriptor, entries));
        }

        return View(new BuilderSurfaceIndexViewModel { Surfaces = items });
    }

    [HttpGet("{surfaceId}/{key}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Builder(string surfaceId, string key, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(surfaceId, key, cancellationToken);
        if (resolved.Fault is not null)
        {
            return resolved.Fault;
        }

        var provider = resolved.Provider!;
        var document = resolved.Document!;
        var descriptor = provider.Descriptor;
        // Both segments are escaped, so a key with "/" or spaces stays one segment. This base path
        // serves the document, save and reset endpoints.
        var documentUrl = $"/admin/builder/{Uri.EscapeDataString(surfaceId)}/{Uri.EscapeDataString(key)}";

        // EntityId is Guid.Empty because a surface document is addressed by SurfaceId and key.
        // DocumentUrl and SaveUrl are the same path, told apart by GET and POST. Null descriptor
        // or document values fall back to the fixed defaults.
        return View("BuilderShell", new BuilderShellViewModel
        {
            Mode = "surface",
            EntityId = Guid.Empty,
            SurfaceId = descriptor.SurfaceId,
            SurfaceKey = key,
            Title = document.Title,
            BadgeText = descriptor.DisplayName,
            BadgeIcon = descriptor.Icon ?? "ri-layout-masonry-line",
            SaveLabel = "ذخیرهٔ طرح",
            SavedMessage = document.SavedMessage ?? "طرح ذخیره شد ✓",
            DocumentUrl = $"{documentUrl}/document",
            SaveUrl = $"{documentUrl}/document",
            ResetUrl = $"{documentUrl}/reset",
            CanvasUrl = document.CanvasUrl,
            FragmentUrl = $"/builder/fragment?surface={Uri.EscapeDataString(descriptor.SurfaceId)}&key={Uri.EscapeDataString(key)}",
            BackUrl = descriptor.BackUrl ?? "/admin/builder",
            BackTitle = descriptor.BackTitle ?? "بازگشت به فهرست طرح‌ها",
        });
    }

    [HttpGet("{surfaceId}/{key}/document")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> GetDocument(string surfaceId, string key, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(surfaceId, key, cancellationToken);
        // A resolution fault (404 or 403) is returned in place of the document. The warnings array
        // is always empty.
        return resolved.Fault ?? Json(new { document = resolved.Document!.DocumentJson, warnings = Array.Empty<object>() });
    }

    /// <summary>
    /// The body is capped at 1024*1024 + 64*1024 = 1,114,112 bytes. Except for resolution faults,
    /// errors come back as JSON with ok=false and a message, not as error status codes.
    /// </summary>
    [HttpPost("{surfaceId}/{key}/document")]
    [RequirePermission("admin.page_builder.manage")]
    [RequestSizeLimit(1024 * 1024 + 64 * 1024)]
    public async Task<IActionResult> SaveDocument(
        string surfaceId,
        string key,
        [FromBody] SaveSurfaceDocumentRequest request,
        CancellationToken cancellationToken)
    {
        // The body is checked before the surface is resolved, so a missing document gets the
        // ok=false message even for an unknown surface.
        if (request is null || !BuilderDocumentPayload.TryGetRawText(request.Document, out var documentJson))
        {
            return Json(new { ok = false, message = "بدنهٔ درخواست، سند صفحه را ندارد." });
        }

        var resolved = await ResolveAsync(surfaceId, key, cancellationToken);
        if (resolved.Fault is not null)
        {
            return resolved.Fault;
        }

        var provider = resolved.Provider!;
        var descriptor = provider.Descriptor;

        // Widget settings are normalized with permissions enforced, and block references are
        // allowed only where the surface descriptor says so.
        var parsed = await _validator.ParseAndNormalizeAsync(documentJson, enforcePermissions: true,
            allowBlockReferences: descriptor.AllowsBlockReferences, cancellationToken);
        if (parsed.IsFailure)
        {
            return Json(new { ok = false, message = parsed.Error.Message });
        }

        var missingWidgets = FindMissingRequiredWidgets(descriptor, parsed.Value!);
        if (missingWidgets is not null)
        {
            return Json(new { ok = false, message = missingWidgets });
        }

        // The provider receives the parsed model re-serialized through PageBuilderJsonContext, not
        // the raw text the client sent.
        var normalized = JsonSerializer.Serialize(parsed.Value, PageBuilderJsonContext.Default.PageBuilderDocument);
        var saved = await provider.SaveAsync(key, normalized, cancellationToken);
        if (saved.IsFailure)
        {
            return Json(new { ok = false, message = saved.Error.Message });
        }

        // The activity entry is written only after the provider reports success.
        await _activityLogger.LogAsync("builder_surface.saved", descriptor.SurfaceId, key);
        return Json(new { ok = true });
    }

    [HttpPost("{surfaceId}/{key}/reset")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Reset(string surfaceId, string key, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(surfaceId, key, cancellationToken);
        if (resolved.Fault is not null)
        {
            return resolved.Fault;
        }

        var provider = resolved.Provider!;
        // ResolveAsync has already required the document to load, so a key with no document gets a
        // 404 before the provider's reset is called.
        var result = await provider.ResetAsync(key, cancellationToken);
        if (result.IsFailure)
        {
            return Json(new { ok = false, message = result.Error.Message });
        }

        await _activityLogger.LogAsync("builder_surface.reset", provider.Descriptor.SurfaceId, key);
        return Json(new { ok = true });
    }

    /// <summary>
    /// Returns null when the surface requires no widgets or none are missing; otherwise returns a
    /// user-facing message. Only nodes whose Type is exactly "widget" and whose WidgetName is
    /// non-empty count, at any depth. Name matching ignores case, so a required "Cart" is met by
    /// "cart".
    /// </summary>
    private static string? FindMissingRequiredWidgets(BuilderSurfaceDescriptor descriptor, PageBuilderDocument document)
    {
        if (descriptor.RequiredWidgets.Count == 0)
        {
            return null;
        }

        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in Walk(document.Nodes))
        {
            if (node.Type == "widget" && node.WidgetName is { Length: > 0 } widget)
            {
                present.Add(widget);
            }
        }

        // Missing names keep the descriptor's order. For example, with required ["Hero", "Cart"]
        // and only "hero" present, the message names Cart alone.
        var missing = descriptor.RequiredWidgets.Where(widget => !present.Contains(widget)).ToList();
        return missing.Count == 0
            ? null
            : $"این طرح بدون «{string.Join("»، «", missing)}» ذخیره نمی‌شود؛ بدون آن صفحه کار نمی‌کند.";
    }

    /// <summary>
    /// Walks the tree depth-first in pre-order, yielding each node before its descendants. For A
    /// with children B (holding C) and D, the order is A, B, C, D.
    /// </summary>
    private static IEnumerable<PageBuilderNode> Walk(IEnumerable<PageBuilderNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var descendant in Walk(node.Children))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Returns either a fault with a null provider and document, or a null fault with both set.
    /// That is why callers apply ! after checking Fault.
    /// </summary>
    private async Task<(IActionResult? Fault, IBuilderSurfaceProvider? Provider, BuilderSurfaceDocument? Document)> ResolveAsync(
        string surfaceId,
        string key,
        CancellationToken cancellationToken)
    {
        var provider = _surfaces.Find(surfaceId);
        if (provider is null)
        {
            return (NotFound(), null, null);
        }

        // This checks the surface's own permission on top of the action attribute. It runs before
        // loading, so nothing is read for a user who lacks it.
        if (!await _permissionChecker.IsGrantedAsync(provider.Descriptor.RequiredPermission, cancellationToken))
        {
            return (Forbid(), null, null);
        }

        var document = await provider.LoadAsync(key, cancellationToken);
        // A null load result maps to 404, the same as an unknown surface.
        return document is null
            ? (NotFound(), null, null)
            : (null, provider, document);
    }
}
