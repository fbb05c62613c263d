/*
 * Stores, lists and edits the site's header and footer layout parts through the EF Core context,
 * and keeps each part's body as a JSON array of page-builder nodes. Name and kind change only
 * through UpdateAsync. The node tree changes only through CreateAsync or SaveDocumentAsync, and
 * both pass it through NormalizeNodesAsync for validation, normalization and fresh node ids. Reads
 * use no-tracking queries that project only the columns they need. Each write saves first and then
 * evicts the part's own cache tag together with the catalog tag, so cached renders and the list
 * reload from committed data.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.Theming;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Domain;
using Zenvavel.Platform.Features.PageBuilder.Models;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>مدیریت هدر/فوترهای سایت در طراحی داینامیک</summary>
public sealed class LayoutPartService
{
    /// <summary>
    /// This context is shared by every method here, and the writes rely on it tracking the entities
    /// they load.
    /// </summary>
    private readonly PlatformDbContext _dbContext;
    private readonly PageDocumentValidator _validator;
    /// <summary>
    /// Used only by InvalidateAsync, after each successful save.
    /// </summary>
    private readonly ICacheTagInvalidator _cacheInvalidator;

    /// <summary>تگ کش فهرست هدرها/فوترها — برای ابطال فهرست پس از هر تغییر.</summary>
    public const string CatalogCacheTag = "layout-parts";

    public LayoutPartService(
        PlatformDbContext dbContext,
        PageDocumentValidator validator,
        ICacheTagInvalidator cacheInvalidator)
    {
        _dbContext = dbContext;
        _validator = validator;
        _cacheInvalidator = cacheInvalidator;
    }

    /// <summary>
    /// Sorted by kind, then by name; the date shown is the last modification, or the creation date
    /// for a part that was never modified.
    /// </summary>
    public async Task<IReadOnlyList<LayoutPartListItem>> GetAllAsync(CancellationToken cancellationToken = default) => await _dbContext
        .Set<LayoutPart>()
        .AsNoTracking()
        .OrderBy(part => part.Kind)
        .ThenBy(part => part.Name)
        .Select(part => new LayoutPartListItem(
            part.Id,
            part.Name,
            part.Kind,
            part.ModifiedOnUtc ?? part.CreatedOnUtc))
        .ToListAsync(cancellationToken)
        .ConfigureAwait(false);

    public async Task<LayoutPartEditModel?> GetForEditAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var part = await _dbContext
            .Set<LayoutPart>()
            .AsNoTracking()
            .Where(item => item.Id == id)
            .Select(item => new { item.Id, item.Name, item.Kind, item.NodesJson })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (part is null)
        {
            return null;
        }

        using JsonDocument document = JsonDocument.Parse("{\"schemaVersion\":1,\"nodes\":" + part.NodesJson + "}");
        return new LayoutPartEditModel
        {
            Id = part.Id,
            Name = part.Name,
            Kind = part.Kind,
            DocumentJson = JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true }),
        };
    }

    /// <summary>
    /// نام، نوع و گره‌های ذخیره‌شده‌ی هدر/فوتر، برای خروجی JSON.
    /// </summary>
    public async Task<(string Name, SiteLayoutPartKind Kind, string NodesJson)?> GetForExportAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        var part = await _dbContext
            .Set<LayoutPart>()
            .AsNoTracking()
            .Where(item => item.Id == id)
            .Select(item => new { item.Name, item.Kind, item.NodesJson })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // Export hands back the stored array as it is, without the document wrapper that
        // GetForEditAsync adds.
        return part is null ? null : (part.Name, part.Kind, part.NodesJson);
    }

    public async Task<Guid?> FindByNameAsync(
        string name,
        SiteLayoutPartKind kind,
        CancellationToken cancellationToken = default)
    {
        // A null name becomes empty, and a blank or whitespace name returns null without touching
        // the database.
        string trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // The match is exact on the trimmed name within the given kind; if several rows match,
        // whichever the query returns first wins.
        return await _dbContext
            .Set<LayoutPart>()
            .AsNoTracking()
            .Where(item => item.Kind == kind && item.Name == trimmed)
            .Select(item => (Guid?)item.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<Result<Guid>> CreateAsync(LayoutPartEditModel input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Validation runs before anything is added, so a rejected document leaves the context
        // untouched and returns the validator's error.
        Result<string> nodes = await NormalizeNodesAsync(input.DocumentJson, cancellationToken).ConfigureAwait(false);
        if (nodes.IsFailure)
        {
            return Result.Failure<Guid>(nodes.Error);
        }

        var part = new LayoutPart
        {
            Name = input.Name.Trim(),
            Kind = input.Kind,
            NodesJson = nodes.Value,
        };

        _dbContext.Add(part);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Eviction runs after SaveChangesAsync and uses the id of the saved entity.
        await InvalidateAsync(part.Id, cancellationToken).ConfigureAwait(false);
        return Result.Success(part.Id);
    }

    public async Task<Result> UpdateAsync(LayoutPartEditModel input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Unlike the read methods, this load is tracked, so the property changes below are written
        // by SaveChangesAsync.
        LayoutPart? part = await _dbContext
            .Set<LayoutPart>()
            .FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken)
            .ConfigureAwait(false);
        if (part is null)
        {
            return Result.Failure(new Error("layout_part.not_found", "هدر/فوتر یافت نشد."));
        }

        // بدنه‌ی سند از این مسیر تغییر نمی‌کند؛ ذخیره‌ی آن از مسیر SaveDocumentAsync است.
        part.Name = input.Name.Trim();
        part.Kind = input.Kind;

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(part.Id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// ذخیره‌ی ساختار درختی بدنه‌ی هدر/فوتر پس از اعتبارسنجی و یکسان‌سازی سند.
    /// </summary>
    public async Task<Result> SaveDocumentAsync(Guid id, string? documentJson, CancellationToken cancellationToken = default)
    {
        LayoutPart? part = await _dbContext
            .Set<LayoutPart>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (part is null)
        {
            return Result.Failure(new Error("layout_part.not_found", "هدر/فوتر یافت نشد."));
        }

        Result<string> nodes = await NormalizeNodesAsync(documentJson, cancellationToken).ConfigureAwait(false);
        if (nodes.IsFailure)
        {
            return Result.Failure(nodes.Error);
        }

        // Only the node tree changes here; the name and kind stay as they were.
        part.NodesJson = nodes.Value;

        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        LayoutPart? part = await _dbContext
            .Set<LayoutPart>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (part is null)
        {
            return Result.Failure(new Error("layout_part.not_found", "هدر/فوتر یافت نشد."));
        }

        // A tracked load followed by Remove deletes the row; a missing id returns the not-found
        // error and saves nothing.
        _dbContext.Remove(part);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>تگ کش یک هدر/فوتر.</summary>
    public static string CacheTag(Guid partId)
        => SiteLayoutCacheTags.Part(partId);

    private Task InvalidateAsync(Guid partId, CancellationToken cancellationToken)
        => _cacheInvalidator.EvictAsync([CacheTag(partId), CatalogCacheTag], cancellationToken).AsTask();

    private async Task<Result<string>> NormalizeNodesAsync(string? documentJson, CancellationToken cancellationToken)
    {
        // Null or whitespace input is not an error: it stores an empty node array, "[]".
        if (string.IsNullOrWhiteSpace(documentJson))
        {
            return Result.Success(JsonSerializer.Serialize([], PageBuilderJsonContext.Default.ListPageBuilderNode));
        }

        // Permission checks are on and block references are disallowed; a validation failure is
        // returned unchanged.
        Result<PageBuilderDocument> parsed = await _validator
            .ParseAndNormalizeAsync(documentJson, enforcePermissions: true, allowBlockReferences: false, cancellationToken)
            .ConfigureAwait(false);
        if (parsed.IsFailure)
        {
            return Result.Failure<string>(parsed.Error);
        }

        // Ids are renewed after validation, so every save stores new ids, even when the content is
        // unchanged. For example, a document with one node that holds two children gets three new
        // ids.
        RenewIds(parsed.Value.Nodes);
        return Result.Success(JsonSerializer.Serialize(parsed.Value.Nodes, PageBuilderJsonContext.Default.ListPageBuilderNode));
    }

    /// <summary>Gives every node of the tree a new id.</summary>
    private static void RenewIds(IEnumerable<PageBuilderNode> nodes)
    {
        // Each id is a new Guid in "N" format, 32 hex digits without hyphens, and the recursion
        // goes as deep as the tree does.
        foreach (PageBuilderNode node in nodes)
        {
            node.Id = Guid.NewGuid().ToString("N");
            RenewIds(node.Children);
        }
    }
}
