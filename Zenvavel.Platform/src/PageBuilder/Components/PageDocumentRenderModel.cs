namespace Zenvavel.Platform.Features.PageBuilder.Components;

using Zenvavel.Platform.Features.PageBuilder.Models;

/// <summary>Input for the document surface view component.</summary>
public sealed record PageDocumentRenderModel(
    PageBuilderDocument Document,
    PageBuilderRenderContext Context);
