/*
 * Renders a layout part's stored nodes in the LayoutPartCanvas view for the builder's preview
 * frame. It answers 404 when the reader returns nothing.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>
/// نمایش خام یک قطعهٔ طراحی پوسته، برای قاب پیش‌نمایش صفحه‌ساز.
/// </summary>
[Route("preview")]
public sealed class LayoutPartPreviewController : Controller
{
    private readonly LayoutPartReader _reader;

    public LayoutPartPreviewController(LayoutPartReader reader)
    {
        _reader = reader;
    }

    [HttpGet("layout/{id:guid}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> LayoutPart(Guid id, [FromQuery] bool builder, CancellationToken cancellationToken)
    {
        // The builder query flag becomes EditMode and binds as false when omitted. The layouts
        // builder requests builder=true.
        var layoutPart = await _reader.GetAsync(id, cancellationToken);
        return layoutPart is null
            ? NotFound()
            : View("LayoutPartCanvas", new LayoutPartCanvasViewModel(id, layoutPart.Name, layoutPart.Kind, layoutPart.Nodes, EditMode: builder));
    }
}
