/*
 * Serves the admin page builder: an HTML shell view, plus JSON endpoints that load and save a page
 * translation's builder document, list widgets, answer lookups, manage templates, page and site
 * style settings, and publish. Every public action carries the "admin.page_builder.manage"
 * permission attribute. Index builds the callback URLs that the shell uses, so those strings must
 * match the route templates of GetDocument, SaveDocument, Publish, PageSettings and SetStatus.
 * Lookups that accept contentCulture first pass it through TryUseContentCulture, which can switch
 * the request's culture before any provider is queried. Most write actions report their outcome as
 * a JSON success/error object, not through the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Services;
using Zenvavel.Platform.Features.PageBuilder.Settings;
using Zenvavel.Framework.Web.Widgets;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

[Area("Admin")]
[Guide("admin.pagebuilder.editor")]
public sealed class PageBuilderEditorController : Controller
{
    private readonly PageBuilderService pageBuilder;
    private readonly BlockService blocks;

    private readonly TemplateService templates;
    /// <summary>
    /// Supplies page data and translation checks; GetDocument, SetStatus and Publish ask it whether
    /// a translation belongs to the page before they read or change anything.
    /// </summary>
    private readonly IPageBuilderPageContext pageContext;
    private readonly ICultureContext cultureContext;
    /// <summary>
    /// Source of every widget editor schema; Catalog filters its output per request.
    /// </summary>
    private readonly WidgetSchemaProvider schemaProvider;
    private readonly IWidgetCategoryRegistry categoryRegistry;
    private readonly IPermissionChecker permissionChecker;
    private readonly IPortabilityService portability;
    private readonly IActivityLogger activityLogger;

    public PageBuilderEditorController(
        PageBuilderService pageBuilder,
        BlockService blocks,
        TemplateService templates,
        IPageBuilderPageContext pageContext,
        ICultureContext cultureContext,
        WidgetSchemaProvider schemaProvider,
        IWidgetCategoryRegistry categoryRegistry,
        IPermissionChecker permissionChecker,
        IPortabilityService portability,
        IActivityLogger activityLogger)
    {
        this.pageBuilder = pageBuilder;
        this.blocks = blocks;

        this.templates = templates;
        this.pageContext = pageContext;
        this.cultureContext = cultureContext;
        this.schemaProvider = schemaProvider;
        this.categoryRegistry = categoryRegistry;
        this.permissionChecker = permissionChecker;
        this.portability = portability;
        this.activityLogger = activityLogger;
    }

    /// <summary>
    /// Renders the builder shell for one page translation and returns 404 when the page context
    /// cannot resolve the page and translation pair.
    /// </summary>
    [HttpGet("admin/pages/{pageId:guid}/builder")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Index(Guid pageId, [FromQuery] Guid translationId, CancellationToken cancellationToken)
    {
        var page = await this.pageContext.GetPageAsync(pageId, translationId, cancellationToken);
        if (page is null)
        {
            return NotFound();
        }

        // The canvas path is built from the page's own culture, not the admin UI culture, so the
        // preview renders under the content language's path.
        var canvasPath = this.cultureContext.BuildContentPath(page.Culture, $"preview/page/{pageId}");
        // The query string starts here, so the "&builder=true" appended for CanvasUrl below is
        // always a second parameter. Example: previewUrl ".../preview/page/P?translationId=T"
        // gives the canvas URL ".../preview/page/P?translationId=T&builder=true".
        var previewUrl = $"{canvasPath}?translationId={translationId}";

        // Each URL here points back at an action of this controller: DocumentUrl at GetDocument,
        // SaveUrl at SaveDocument, PublishUrl at Publish, PageSettingsUrl at PageSettings and
        // SavePageSettings, and PageStatusUrl at SetStatus. Changing a route template means
        // changing the matching string here too. BackUrl escapes the culture with
        // Uri.EscapeDataString because it goes into a query value.
        return View("BuilderShell", new BuilderShellViewModel
        {
            Mode = "page",
            EntityId = pageId,
            TranslationId = translationId,
            Title = page.Title,
            Slug = page.Slug,
            IsPublished = page.IsPublished,
            Culture = page.Culture,
            NativeLanguageName = page.NativeLanguageName,
            Languages = page.Languages,
            DocumentUrl = $"/admin/page-builder/{pageId}/document?translationId={translationId}",
            SaveUrl = $"/admin/page-builder/{pageId}/document",
            CanvasUrl = previewUrl + "&builder=true",
            FragmentUrl = this.cultureContext.BuildContentPath(page.Culture, "builder/fragment"),
            PreviewUrl = previewUrl,
            PublishUrl = $"/admin/page-builder/{pageId}/publish",
            PageSettingsUrl = $"/admin/page-builder/{pageId}/settings",
            PageStatusUrl = $"/admin/page-builder/{pageId}/status",
            SeoContentUrl = $"/admin/pages/{pageId}/seo-content?translationId={translationId}",
            BackUrl = $"/admin/pages/{pageId}?lang={Uri.EscapeDataString(page.Culture)}",
            BackTitle = "بازگشت به ویرایش برگه"
        });
    }

    [HttpGet("admin/page-builder/{pageId:guid}/document")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> GetDocument(Guid pageId, [FromQuery] Guid translationId, CancellationToken cancellationToken)
    {
        // Checks ownership before any read, so a translationId that belongs to another page yields
        // 404 instead of that page's document.
        if (!await this.pageContext.TranslationBelongsToPageAsync(pageId, translationId, cancellationToken))
        {
            return NotFound();
        }

        var versions = await this.pageBuilder.GetVersionsAsync(pageId, translationId, cancellationToken: cancellationToken);

        // The document is returned as the stored JSON value, beside a version list whose dates are
        // formatted on the server, each with a flag for the current draft and one for the current
        // published version.
        return Json(new
        {
            document = versions.DocumentJson,
            versions = versions.Versions.Select(version => new
            {
                version.Id,
                version.VersionNumber,
                status = version.Status,
                date = PersianDate.Format(version.CreatedOnUtc, withTime: true),
                isDraft = version.IsCurrentDraft,
                isPublished = version.IsCurrentPublished
            })
        });
    }

    [HttpGet("admin/page-builder/catalog")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Catalog(CancellationToken cancellationToken)
    {
        var allowedSchemas = new List<WidgetEditorSchema>();

        // Schemas pass two filters in order: availability against the current request's service
        // provider, then the schema's permission. Only schemas that pass both reach the catalog.
        foreach (var schema in this.schemaProvider.GetSchemas())
        {
            if (!this.schemaProvider.IsAvailableHere(schema, this.HttpContext.RequestServices))
            {
                continue;
            }

            var permission = schema.RequiredPermission;
            // A null or empty RequiredPermission skips the permission check entirely. Permissions
            // are checked one at a time, awaiting each before the next schema.
            if (string.IsNullOrEmpty(permission) || await this.permissionChecker.IsGrantedAsync(permission, cancellationToken))
            {
                allowedSchemas.Add(schema);
            }
        }

        // Field definitions go through MapField, which recurses into repeater item fields.
        var widgets = allowedSchemas.Select(schema => new
        {
            name = schema.Name,
            displayName = schema.DisplayName,
            category = schema.Category,
            icon = schema.Icon,
            fields = schema.Fields.Select(MapField)
        });

        // Category names are collected case-insensitively, so schemas tagged "Media" and "media"
        // count as one used category.
        var used = allowedSchemas.Select(schema => schema.Category).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Registered categories that are in use keep their registry name, label, icon and order.
        // Any used name with no registry entry gets an entry built on the spot, with the name as
        // label, no icon and order 950. Everything is then sorted by order, ascending. Example:
        // used {"media", "extra"}, with only "media" registered at order 10, gives media (10) and
        // then extra (950).
        var categories = this.categoryRegistry.All
            .Where(category => used.Contains(category.Name))
            .Select(category => new { name = category.Name, displayName = category.DisplayName, icon = category.Icon, order = category.Order })
            .Concat(used.Where(name => this.categoryRegistry.Find(name) is null)
                .Select(name => new { name, displayName = name, icon = (string?)null, order = 950 }))
            .OrderBy(category => category.order)
            .ToList();

        // Saved blocks are listed with the widgets so the editor can insert them. Only the id and
        // name are sent.
        var blocksList = await this.blocks.GetBlocksAsync(cancellationToken);

        return Json(new
        {
            widgets,
            categories,
            blocks = blocksList.Select(block => new { block.Id, block.Name })
        });
    }

    /// <summary>
    /// Converts a schema field to its response shape and recurses through ItemFields for nested
    /// repeaters. A null ItemFields stays null rather than becoming an empty array.
    /// </summary>
    private static WidgetEditorFieldResponse MapField(WidgetEditorField field) => new(
        field.Name, field.Label, field.Kind, field.Required, field.Min, field.Max,
        field.MaxLength, field.Rows, field.Options, field.DefaultValue,
        field.ItemFields?.Select(MapField).ToArray(),
        field.ItemLabel, field.AddLabel, field.ItemTitleField, field.MinItems, field.MaxItems, field.Source);

    [HttpGet("admin/page-builder/lookups/custom/{source}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> CustomLookup(
        string source,
        [FromQuery] string? search,
        [FromQuery] string? contentCulture,
        [FromServices] IEnumerable<IWidgetLookupProvider> lookupProviders,
        CancellationToken cancellationToken)
    {
        // A contentCulture that is not a configured language gives 400 before any provider is
        // chosen. A blank one leaves the culture unchanged.
        if (!TryUseContentCulture(contentCulture))
        {
            return BadRequest();
        }

        var provider = FindLookupProvider(lookupProviders, source);
        // An unknown or blank source is not an error: the response is an empty JSON array. A found
        // provider is searched with a fixed argument of 100.
        var items = provider is null ? Array.Empty<WidgetLookupItem>() : await provider.SearchAsync(search, 100, cancellationToken);
        return Json(items.Select(item => new { value = item.Value, label = item.Label, detail = item.Detail, imageUrl = item.ImageUrl }));
    }

    [HttpGet("admin/page-builder/lookups/custom/{source}/item")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> CustomLookupItem(
        string source,
        [FromQuery] string? value,
        [FromQuery] string? contentCulture,
        [FromServices] IEnumerable<IWidgetLookupProvider> lookupProviders,
        CancellationToken cancellationToken)
    {
        if (!TryUseContentCulture(contentCulture))
        {
            return BadRequest();
        }

        // A missing or blank value gives 404 without calling any provider. Otherwise the value is
        // trimmed before FindAsync.
        if (string.IsNullOrWhiteSpace(value))
        {
            return NotFound();
        }

        var provider = FindLookupProvider(lookupProviders, source);
        var item = provider is null ? null : await provider.FindAsync(value.Trim(), cancellationToken);
        // A missing provider and a missing item both give 404, so the client cannot tell the two
        // apart.
        return item is null ? NotFound() : Json(new { value = item.Value, label = item.Label, detail = item.Detail, imageUrl = item.ImageUrl });
    }

    /// <summary>
    /// Matches providers by Source, trimmed and case-insensitive, and the first match wins.
    /// Example: source " Products " selects a provider whose Source is "products". A blank source
    /// returns null without enumerating the providers.
    /// </summary>
    private static IWidgetLookupProvider? FindLookupProvider(IEnumerable<IWidgetLookupProvider> providers, string source)
        => string.IsNullOrWhiteSpace(source)
            ? null
            : providers.FirstOrDefault(provider => string.Equals(provider.Source, source.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Merges icons from all registered providers and drops any icon whose value, label or provider
    /// is blank. It then removes duplicate values case-insensitively, with DistinctBy keeping the
    /// first occurrence in provider order, and returns at most 5000 icons after deduplication.
    /// </summary>
    [HttpGet("admin/page-builder/lookups/icons")]
    [RequirePermission("admin.page_builder.manage")]
    public IActionResult IconLookup([FromServices] IEnumerable<IWidgetIconProvider> iconProviders)
        => Json(iconProviders.SelectMany(provider => provider.GetIcons())
            .Where(icon => !string.IsNullOrWhiteSpace(icon.Value) && !string.IsNullOrWhiteSpace(icon.Label) && !string.IsNullOrWhiteSpace(icon.Provider))
            .DistinctBy(icon => icon.Value, StringComparer.OrdinalIgnoreCase)
            .Take(5000));

    [HttpGet("admin/page-builder/lookups/media")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> MediaLookup(
        [FromQuery] string? search,
        [FromServices] IEnumerable<IWidgetMediaProvider> mediaProviders,
        CancellationToken cancellationToken)
    {
        // Only the first registered media provider is used. With none registered, the result is an
        // empty list rather than an error. The search passes a fixed argument of 48.
        var provider = mediaProviders.FirstOrDefault();
        var assets = provider is null ? Array.Empty<WidgetMediaAsset>() : await provider.SearchAsync(search, 48, cancellationToken);
        return Json(assets.Select(asset => new
        {
            asset.Id,
            asset.Url,
            asset.FileName,
            asset.AltText,
            asset.Title
        }));
    }

    [HttpGet("admin/page-builder/lookups/media/{id:guid}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> MediaItemLookup(Guid id, [FromServices] IEnumerable<IWidgetMediaProvider> mediaProviders, CancellationToken cancellationToken)
    {
        // Uses the same first-provider rule as MediaLookup. No provider, or no asset with this id,
        // gives 404.
        var provider = mediaProviders.FirstOrDefault();
        var asset = provider is null ? null : await provider.FindAsync(id, cancellationToken);
        return asset is null ? NotFound() : Json(new { asset.Id, asset.Url, asset.FileName, asset.AltText });
    }

    [HttpGet("admin/page-builder/lookups/menus")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> MenusLookup([FromQuery] string? contentCulture, [FromServices] IEnumerable<IWidgetMenuProvider> menuProviders, CancellationToken cancellationToken)
    {
        if (!TryUseContentCulture(contentCulture))
        {
            return BadRequest();
        }

        // Uses only the first menu provider. Its list call runs after TryUseContentCulture, so it
        // sees the requested content culture.
        var provider = menuProviders.FirstOrDefault();
        var menus = provider is null ? Array.Empty<WidgetMenuSummary>() : await provider.ListAsync(cancellationToken);
        return Json(menus.Select(menu => new { menu.Id, menu.Name }));
    }

    [HttpGet("admin/page-builder/lookups/posts")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> PostsLookup(
        [FromQuery] string? search,
        [FromQuery] string? contentCulture,
        [FromServices] IEnumerable<IWidgetPostProvider> postProviders,
        CancellationToken cancellationToken)
    {
        if (!TryUseContentCulture(contentCulture))
        {
            return BadRequest();
        }

        // Posts come from the first post provider, with the post Id sent as the option value.
        var provider = postProviders.FirstOrDefault();
        var items = provider is null ? Array.Empty<WidgetContentLookup>() : await provider.SearchPostsAsync(search, 100, cancellationToken);
        return Json(items.Select(item => new { value = item.Id, label = item.Label, detail = item.Detail }));
    }

    [HttpGet("admin/page-builder/lookups/posts/{id:guid}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> PostLookup(
        Guid id,
        [FromQuery] string? contentCulture,
        [FromServices] IEnumerable<IWidgetPostProvider> postProviders,
        CancellationToken cancellationToken)
    {
        if (!TryUseContentCulture(contentCulture))
        {
            return BadRequest();
        }

        var provider = postProviders.FirstOrDefault();
        var post = provider is null ? null : await provider.FindAsync(id, cancellationToken);
        // The detail is the publish date in yyyy-MM-dd form, or null when the post has no publish
        // date. Because ToString uses the current culture, the calendar of the culture that
        // TryUseContentCulture may have just set applies.
        return post is null
            ? NotFound()
            : Json(new
            {
                value = post.Summary.Id,
                label = post.Summary.Title,
                detail = post.Summary.PublishedOnUtc?.ToString("yyyy-MM-dd")
            });
    }

    [HttpGet("admin/page-builder/lookups/post-types")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> PostTypesLookup(
        [FromQuery] string? contentCulture,
        [FromServices] IEnumerable<IWidgetPostProvider> postProviders,
        CancellationToken cancellationToken)
    {
        if (!TryUseContentCulture(contentCulture))
        {
            return BadRequest();
        }

        var provider = postProviders.FirstOrDefault();
        var items = provider is null ? Array.Empty<WidgetPostTypeOption>() : await provider.GetPostTypesAsync(cancellationToken);
        // Post types use SystemName as the value the widget stores and DisplayName as the visible
        // label.
        return Json(items.Select(item => new { value = item.SystemName, label = item.DisplayName }));
    }

    /// <summary>
    /// A thin route over TermsLookup with the taxonomy fixed to "category". It returns that task
    /// directly instead of awaiting it.
    /// </summary>
    [HttpGet("admin/page-builder/lookups/categories")]
    [RequirePermission("admin.page_builder.manage")]
    public Task<IActionResult> CategoriesLookup(
        [FromQuery] string? search,
        [FromQuery] string? contentCulture,
        [FromServices] IEnumerable<IWidgetPostProvider> postProviders,
        CancellationToken cancellationToken)
        => TermsLookup("category", search, contentCulture, postProviders, cancellationToken);

    /// <summary>
    /// Same as CategoriesLookup, with the taxonomy fixed to "tag".
    /// </summary>
    [HttpGet("admin/page-builder/lookups/tags")]
    [RequirePermission("admin.page_builder.manage")]
    public Task<IActionResult> TagsLookup(
        [FromQuery] string? search,
        [FromQuery] string? contentCulture,
        [FromServices] IEnumerable<IWidgetPostProvider> postProviders,
        CancellationToken cancellationToken)
        => TermsLookup("tag", search, contentCulture, postProviders, cancellationToken);

    [HttpGet("admin/page-builder/lookups/authors")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> AuthorsLookup(
        [FromQuery] string? search,
        [FromQuery] string? contentCulture,
        [FromServices] IEnumerable<IWidgetPostProvider> postProviders,
        CancellationToken cancellationToken)
    {
        if (!TryUseContentCulture(contentCulture))
        {
            return BadRequest();
        }

        var provider = postProviders.FirstOrDefault();
        var authors = provider is null ? Array.Empty<WidgetPostAuthor>() : await provider.GetAuthorsAsync(search, 100, cancellationToken);
        // The detail shows the author's post count followed by a fixed suffix. The author Id is
        // the stored value.
        return Json(authors.Select(author => new { value = author.Id, label = author.DisplayName, detail = $"{author.PostCount} مطلب" }));
    }

    /// <summary>
    /// Shared by the category and tag routes: validates the culture, then asks the first post
    /// provider for terms of the given taxonomy with a fixed argument of 200. It returns an empty
    /// list when no provider is registered.
    /// </summary>
    private async Task<IActionResult> TermsLookup(
        string taxonomy,
        string? search,
        string? contentCulture,
        IEnumerable<IWidgetPostProvider> postProviders,
        CancellationToken cancellationToken)
    {
        if (!TryUseContentCulture(contentCulture))
        {
            return BadRequest();
        }

        var provider = postProviders.FirstOrDefault();
        var terms = provider is null ? Array.Empty<WidgetTaxonomyTerm>() : await provider.GetTermsAsync(taxonomy, search, 200, cancellationToken);
        return Json(terms.Select(term => new { value = term.Id, label = term.Name, detail = $"{term.PostCount} مطلب" }));
    }

    /// <summary>
    /// Returns false only for a non-blank code that matches no configured language; callers turn
    /// that into 400. A blank code returns true and changes nothing.
    /// </summary>
    private bool TryUseContentCulture(string? requestedCulture)
    {
        if (string.IsNullOrWhiteSpace(requestedCulture))
        {
            return true;
        }

        // Matching is case-insensitive, but the configured code is what gets stored. Example: a
        // request for "FA" stores "fa" when the language is configured as "fa".
        var language = this.cultureContext.Languages.FirstOrDefault(item => string.Equals(item.Code, requestedCulture, StringComparison.OrdinalIgnoreCase));
        if (language is null)
        {
            return false;
        }

        // The HttpContext item is set before the .NET culture lookup, so it stays set even if the
        // next step fails.
        this.HttpContext.Items["zenvavel.content-culture"] = language.Code;
        try
        {
            // CurrentCulture and CurrentUICulture flow with the async context, so provider calls
            // awaited later in the same request see this culture.
            var culture = System.Globalization.CultureInfo.GetCultureInfo(language.Code);
            System.Globalization.CultureInfo.CurrentCulture = culture;
            System.Globalization.CultureInfo.CurrentUICulture = culture;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
        }

        return true;
    }

    /// <summary>
    /// Saves the posted document as a new draft version of the translation and returns that
    /// version's id.
    /// </summary>
    [HttpPost("admin/page-builder/{pageId:guid}/document")]
    [RequirePermission("admin.page_builder.manage")]
    [RequestSizeLimit(1024 * 1024 + 64 * 1024)]
    public async Task<IActionResult> SaveDocument(Guid pageId, [FromBody] SaveDocumentRequest request, CancellationToken cancellationToken)
    {
        // A null body, or a request whose Document cannot be read as raw JSON text, gets a JSON
        // error with success false, not a 400 status.
        if (request is null || !BuilderDocumentPayload.TryGetRawText(request.Document, out var documentJson))
        {
            return Json(new { success = false, error = "بدنهٔ درخواست، سند صفحه را ندارد." });
        }

        // The fourth argument is passed as a fixed true. Any failure message from the service goes
        // back to the client unchanged.
        var result = await this.pageBuilder.SaveDraftAsync(pageId, request.TranslationId, documentJson, true, cancellationToken);
        if (result.IsFailure)
        {
            return Json(new { success = false, error = result.Error.Message });
        }

        // The activity is logged only after a successful save, with the page id as the subject.
        await this.activityLogger.LogAsync("page_builder.draft_saved", "Page", pageId.ToString(), null, default);
        return Json(new { success = true, versionId = result.Value });
    }

    [HttpGet("admin/page-builder/templates")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Templates(CancellationToken cancellationToken)
    {
        var items = await this.templates.GetAllAsync(cancellationToken);
        // Each template's modification time is formatted on the server, the same way as the
        // version dates in GetDocument.
        return Json(items.Select(item => new
        {
            item.Id,
            item.Name,
            item.Kind,
            updated = PersianDate.Format(item.ModifiedOnUtc, withTime: true)
        }));
    }

    [HttpGet("admin/page-builder/templates/{id:guid}")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> TemplateNodes(Guid id, CancellationToken cancellationToken)
    {
        var nodesJson = await this.templates.GetNodesJsonAsync(id, cancellationToken);
        if (nodesJson is null)
        {
            return NotFound();
        }

        // The stored nodes JSON is spliced into the response text without being parsed, so the
        // response is valid JSON only if the stored value is. Example: stored "[]" produces
        // {"nodes":[]}.
        return Content("{\"nodes\":" + nodesJson + "}", "application/json; charset=utf-8");
    }

    [HttpGet("admin/page-builder/templates/{id:guid}/export")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> ExportTemplate(Guid id, CancellationToken cancellationToken)
    {
        // Export goes through the portability service under the "page-template" type, and any
        // failure, whatever its cause, becomes 404.
        var result = await this.portability.ExportAsync("page-template", id.ToString(), cancellationToken);
        return result.IsFailure
            ? NotFound()
            : File(result.Value.Content, "application/json", result.Value.FileName);
    }

    [HttpPost("admin/page-builder/templates")]
    [RequirePermission("admin.page_builder.manage")]
    [RequestSizeLimit(1024 * 1024 + 64 * 1024)]
    public async Task<IActionResult> SaveTemplate([FromBody] SaveTemplateRequest request, CancellationToken cancellationToken)
    {
        // Uses the same body checks and size limit as SaveDocument. Name and Kind are passed
        // through to the template service, which decides whether they are valid.
        if (request is null || !BuilderDocumentPayload.TryGetRawText(request.Document, out var documentJson))
        {
            return Json(new { success = false, error = "بدنهٔ درخواست، سند صفحه را ندارد." });
        }

        var result = await this.templates.SaveAsync(request.Name, request.Kind, documentJson, cancellationToken);
        if (result.IsFailure)
        {
            return Json(new { success = false, error = result.Error.Message });
        }

        // The activity log subject is the id of the newly saved template.
        await this.activityLogger.LogAsync("page_builder.template_saved", "Template", result.Value.ToString(), null, default);
        return Json(new { success = true, id = result.Value });
    }

    [HttpPost("admin/page-builder/templates/import")]
    [RequirePermission("admin.page_builder.manage")]
    [RequestSizeLimit(1024 * 1024 + 64 * 1024)]
    public async Task<IActionResult> ImportTemplate([FromBody] ImportTemplateRequest request, CancellationToken cancellationToken)
    {
        // Here the payload is the whole portable aggregate rather than a node document. The
        // portability service parses it as "page-template" and takes the template name from the
        // request.
        if (request is null || !BuilderDocumentPayload.TryGetRawText(request.Document, out var aggregateJson))
        {
            return Json(new { success = false, error = "بدنهٔ درخواست، سند صفحه را ندارد." });
        }

        var result = await this.portability.ImportAsync("page-template", aggregateJson, new PortableImportOptions { Name = request.Name }, cancellationToken);
        return result.IsFailure
            ? Json(new { success = false, error = result.Error.Message })
            : Json(new { success = true, id = result.Value.Id });
    }

    [HttpPost("admin/page-builder/templates/{id:guid}/delete")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> DeleteTemplate(Guid id, CancellationToken cancellationToken)
    {
        // Always answers with JSON; error is null on success and holds the service message on
        // failure.
        var result = await this.templates.DeleteAsync(id, cancellationToken);
        return Json(new { success = result.IsSuccess, error = result.IsFailure ? result.Error.Message : null });
    }

    [HttpGet("admin/page-builder/{pageId:guid}/settings")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> PageSettings(Guid pageId, [FromQuery] Guid translationId, CancellationToken cancellationToken)
    {
        // Returns 404 when the page context has no settings for this page and translation.
        var settings = await this.pageContext.GetPageSettingsAsync(pageId, translationId, cancellationToken);
        return settings is null
            ? NotFound()
            : Json(new
            {
                settings.Title,
                settings.UseBlankCanvas,
                settings.CustomCss,
                settings.CustomJs,
                settings.IsPublished,
                settings.CanEditCustomJs,
                settings.Seo,
                headerMode = settings.HeaderMode.ToString(),
                headerPartId = settings.HeaderPartId,
                footerMode = settings.FooterMode.ToString(),
                footerPartId = settings.FooterPartId,
                parts = settings.LayoutParts.Select(part => new { id = part.Id, name = part.Name, kind = part.Kind.ToString() })
            });
    }

    [HttpPost("admin/page-builder/{pageId:guid}/settings")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> SavePageSettings(Guid pageId, [FromBody] PageSettingsRequest request, CancellationToken cancellationToken)
    {
        // A null body throws here instead of returning the JSON error object that other actions
        // use.
        ArgumentNullException.ThrowIfNull(request);

        // The two positional false arguments are fixed rather than read from the request, so the
        // client cannot set those values through this call. A missing Seo block is replaced by an
        // empty SeoEditorModel.
        var result = await this.pageContext.SavePageSettingsAsync(
            pageId,
            request.TranslationId,
            new PageBuilderPageSettings(
                request.Title,
                request.UseBlankCanvas,
                request.CustomCss,
                request.CustomJs,
                false,
                false,
                request.Seo ?? new Zenvavel.Framework.Web.Seo.SeoEditorModel())
            {
                HeaderMode = request.HeaderMode,
                HeaderPartId = request.HeaderPartId,
                FooterMode = request.FooterMode,
                FooterPartId = request.FooterPartId
            },
            cancellationToken);

        // The activity is logged only when the settings were saved. The response still carries the
        // result either way.
        if (result.IsSuccess)
        {
            await this.activityLogger.LogAsync("page_builder.page_settings_saved", "Page", pageId.ToString(), null, default);
        }

        return Json(new { success = result.IsSuccess, error = result.IsFailure ? result.Error.Message : null });
    }

    [HttpPost("admin/page-builder/{pageId:guid}/status")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> SetStatus(Guid pageId, [FromBody] PageStatusRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Verify the translation belongs to this page before mutating it.
        var translationBelongs = await this.pageContext.TranslationBelongsToPageAsync(pageId, request.TranslationId, cancellationToken)
            .ConfigureAwait(false);
        if (!translationBelongs)
        {
            return Json(new { success = false, error = "ترجمهٔ برگه یافت نشد." });
        }

        // Publishing first runs the builder's PublishAsync for the translation. If that fails, the
        // page's published flag is left untouched. Unpublishing skips that step and only clears
        // the flag.
        if (request.Publish)
        {
            var publishResult = await this.pageBuilder.PublishAsync(pageId, request.TranslationId, cancellationToken);
            if (publishResult.IsFailure)
            {
                return Json(new { success = false, error = publishResult.Error.Message });
            }
        }

        // The flag is set through the page id alone, with the requested direction.
        var result = await this.pageContext.SetPublishedAsync(pageId, request.Publish, cancellationToken);
        if (result.IsSuccess)
        {
            // The log event name follows the requested direction: published or unpublished.
            await this.activityLogger.LogAsync(
                request.Publish ? "page_builder.published" : "page_builder.unpublished",
                "Page",
                pageId.ToString(),
                null,
                default);
        }

        return Json(new { success = result.IsSuccess, error = result.IsFailure ? result.Error.Message : null });
    }

    [HttpGet("admin/page-builder/site-settings")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> SiteSettings([FromServices] ISettingsService settingsService, CancellationToken cancellationToken)
    {
        // Returns the stored site style settings object as it is, serialised to JSON.
        var settings = await settingsService.GetAsync<SiteStyleSettings>(cancellationToken);
        return Json(settings);
    }

    [HttpPost("admin/page-builder/site-settings")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> SaveSiteSettings([FromBody] SiteStyleSettings request, [FromServices] ISettingsService settingsService, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // TryValidateModel runs validation on the bound object. Only the first error message is
        // returned, with a fixed fallback if no entry has a message.
        if (!TryValidateModel(request))
        {
            var error = this.ModelState.Values.SelectMany(entry => entry.Errors).Select(error => error.ErrorMessage).FirstOrDefault()
                ?? "مقادیر تنظیمات معتبر نیست.";
            return Json(new { success = false, error });
        }

        // Custom CSS is sanitised on the request object itself before it is saved, so the stored
        // value is the sanitised one.
        request.SiteCustomCss = CssSanitizer.Sanitize(request.SiteCustomCss);
        var result = await settingsService.SaveAsync(request, cancellationToken);
        if (result.IsFailure)
        {
            return Json(new { success = false, error = result.Error.Message });
        }

        // The log subject is the settings key constant rather than an entity id.
        await this.activityLogger.LogAsync("page_builder.site_style_saved", "Settings", SiteStyleSettings.SettingsKey, null, default);
        return Json(new { success = true });
    }

    [HttpPost("admin/page-builder/{pageId:guid}/publish")]
    [RequirePermission("admin.page_builder.manage")]
    public async Task<IActionResult> Publish(Guid pageId, [FromBody] PublishRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Verify the translation belongs to this page before mutating it.
        var translationBelongs = await this.pageContext.TranslationBelongsToPageAsync(pageId, request.TranslationId, cancellationToken)
            .ConfigureAwait(false);
        if (!translationBelongs)
        {
            return Json(new { success = false, error = "ترجمهٔ برگه یافت نشد." });
        }

        // Two steps run in order: the builder publish for the translation, then setting the page's
        // published flag. Each step's failure returns its own message, and nothing after a failed
        // step runs.
        var result = await this.pageBuilder.PublishAsync(pageId, request.TranslationId, cancellationToken);
        if (result.IsFailure)
        {
            return Json(new { success = false, error = result.Error.Message });
        }

        var setResult = await this.pageContext.SetPublishedAsync(pageId, true, cancellationToken);
        if (setResult.IsFailure)
        {
            return Json(new { success = false, error = setResult.Error.Message });
        }

        // The activity is logged only after both steps succeed.
        await this.activityLogger.LogAsync("page_builder.published", "Page", pageId.ToString(), null, default);
        return Json(new { success = true });
    }
}
