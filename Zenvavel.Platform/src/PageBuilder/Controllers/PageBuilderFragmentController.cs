using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Builder;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.PageBuilder.Components;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>بدنه جایگزینی تازه\u200Cسازی زنده الگوی صفحه\u200Cساز در دفتر پیش\u200Cنمایش.</summary>
public sealed record RenderFragmentRequest(JsonElement Document);

/// <summary>صفحه\u200Cساز ● بدنه جایگزینی تازه\u200Cسازی زنده الگو در پیش\u200Cنمایش دفتر.</summary>
public sealed class PageBuilderFragmentController(PageDocumentValidator validator, IBuilderSurfaceRegistry surfaces) : Controller
{
    /// <summary>صفحه\u200Cساز ● کنترل\u200Cگر تازه\u200Cسازی زنده الگوی صفحه در دفتر پیش\u200Cنمایش.</summary>
    [HttpPost("builder/fragment"), HttpPost("{culture:contentCulture}/builder/fragment"), RequirePermission("admin.page_builder.manage"), RequestSizeLimit(1114112L)]
    public async Task<IActionResult> Render([FromBody] RenderFragmentRequest request, [FromQuery] string? surface, [FromQuery] string? key, CancellationToken cancellationToken)
    {
        // Rejects a missing body or a Document element that yields no raw JSON text before
        // anything reaches the validator.
        if (request is null || !BuilderDocumentPayload.TryGetRawText(request.Document, out var json))
        {
            return BadRequest(new { error = "بدنهٔ درخواست، سند صفحه را ندارد." });
        }

        // Normalized like a saved document, so the preview renders the same shape a save would
        // keep.
        var normalized = await validator.ParseAndNormalizeAsync(json!, enforcePermissions: true, allowBlockReferences: true, cancellationToken);
        if (normalized.IsFailure)
        {
            return BadRequest(new { error = normalized.Error.Message });
        }

        // The scope stays open until the view has rendered, so data widgets inside it can read the
        // previewed surface key; it falls back to a no-op scope when surface or key is blank, the
        // surface is unknown, or the provider returns null.
        await using var host = await EnterSurfaceScopeAsync(surface, key, cancellationToken);
        // Fragments are always rendered as preview in edit mode, whatever the query says.
        var context = new PageBuilderRenderContext(IsPreview: true, IsEditMode: true);
        await View("Fragment", new PageDocumentRenderModel(normalized.Value, context)).ExecuteResultAsync(ControllerContext);
        return new EmptyResult();
    }

    /// <summary>صفحه\u200Cساز ● ورود به محدوده پیش\u200Cنمایش سطح جعبه\u200Cابزار ابزارک داده\u200Cای.</summary>
    private async ValueTask<IAsyncDisposable> EnterSurfaceScopeAsync(string? surfaceId, string? key, CancellationToken cancellationToken)
        => string.IsNullOrWhiteSpace(surfaceId) || string.IsNullOrWhiteSpace(key) || surfaces.Find(surfaceId) is not IBuilderSurfaceProvider provider
            ? NullScope.Instance
            : await provider.EnterPreviewScopeAsync(key, cancellationToken).ConfigureAwait(false) ?? NullScope.Instance;

    /// <summary>صفحه\u200Cساز ● محدوده تهی\u200Cای که هنگام بسته\u200Cشدن عمل نمی\u200Cکند.</summary>
    private sealed class NullScope : IAsyncDisposable
    {
        /// <summary>
        /// Stateless, so one shared instance serves every request.
        /// </summary>
        public static readonly NullScope Instance = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
