/*
 * Immutable request shapes for page builder editor actions: publishing a page translation or
 * setting its status, saving or importing a template whose document stays raw JSON, and updating a
 * translation's page settings.
 */
using System;
using System.Text.Json;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Seo;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

public sealed record PublishRequest(Guid TranslationId);
public sealed record PageStatusRequest(Guid TranslationId, bool Publish);
public sealed record SaveTemplateRequest(string Name, string? Kind, JsonElement Document);
public sealed record ImportTemplateRequest(string Name, JsonElement Document);
/// <summary>
/// Header and footer modes default to Inherit, with no part id, when a caller leaves them out.
/// </summary>
public sealed record PageSettingsRequest(
    Guid TranslationId,
    string Title,
    bool UseBlankCanvas,
    string CustomCss,
    string CustomJs,
    SeoEditorModel Seo,
    SiteLayoutPartMode HeaderMode = SiteLayoutPartMode.Inherit,
    Guid? HeaderPartId = null,
    SiteLayoutPartMode FooterMode = SiteLayoutPartMode.Inherit,
    Guid? FooterPartId = null);
