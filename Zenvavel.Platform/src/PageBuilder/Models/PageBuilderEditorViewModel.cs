using Zenvavel.Framework.Web.PageBuilder;
using System;

namespace Zenvavel.Platform.Features.PageBuilder.Models;

/// <summary>
/// Page header data for the page builder editor view.
/// </summary>
public sealed record PageBuilderEditorViewModel(
    Guid PageId,
    Guid TranslationId,
    string PageTitle,
    string Slug,
    bool IsPublished);
