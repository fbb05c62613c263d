/*
 * Carries one node together with its render context, CSS class and effect data for rendering.
 */
namespace Zenvavel.Platform.Features.PageBuilder.Models;

public sealed record PageBuilderNodeRenderModel(
    PageBuilderNode Node,
    PageBuilderRenderContext Context,
    string CssClass,
    Zenvavel.Platform.Features.PageBuilder.Services.PageBuilderEffectRenderModel Effects);
