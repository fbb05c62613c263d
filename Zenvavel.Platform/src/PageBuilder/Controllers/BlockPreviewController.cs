using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

// The canvas target that raw block editing renders into, routed under
// `/preview/...`. Permission-gated the same as the block builder it backs.
[Route("preview")]
public sealed class BlockPreviewController(BlockService blocks, BlockReader reader) : Controller
{
    /// <summary>
    /// Renders one block alone on the canvas; `builder=true` switches the view into builder mode.
    /// </summary>
    [HttpGet("block/{id:guid}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Block(Guid id, [FromQuery] bool builder, CancellationToken cancellationToken)
    {
        // Checked first so an unknown id yields 404 before any nodes are read.
        var block = await blocks.GetForEditAsync(id, cancellationToken);
        if (block is null)
        {
            return NotFound();
        }

        // Nodes come from the reader separately from the edit model loaded above.
        var nodes = await reader.GetNodesAsync(id, cancellationToken);
        return View("BlockCanvas", new BlockCanvasViewModel(id, block.Name, nodes, builder));
    }
}
