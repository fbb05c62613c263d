/*
 * Render flags for preview and edit mode, both false when omitted.
 */
namespace Zenvavel.Platform.Features.PageBuilder.Models;

public sealed record PageBuilderRenderContext(
    bool IsPreview = false,
    bool IsEditMode = false);
