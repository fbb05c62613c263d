using Zenvavel.Framework.Core.Theming;
using System;

namespace Zenvavel.Platform.Features.PageBuilder.Models;

/// <summary>
/// View model for rendering a layout part canvas.
/// </summary>
/// <param name="PartId">Layout part primary key.</param>
/// <param name="Name">Human-readable part name (e.g. Header, Footer).</param>
/// <param name="Kind">Part classification.</param>
/// <param name="Nodes">Nodes available to the canvas.</param>
/// <param name="EditMode">Whether editor chrome should be applied.</param>
public sealed record LayoutPartCanvasViewModel(
    System.Guid PartId,
    string Name,
    SiteLayoutPartKind Kind,
    System.Collections.Generic.IReadOnlyList<PageBuilderNode> Nodes,
    bool EditMode);
