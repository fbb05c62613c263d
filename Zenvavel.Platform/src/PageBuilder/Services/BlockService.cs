/*
 * Stores reusable page-builder blocks as a name plus a JSON array of nodes, and serves them to
 * list and edit screens. Every write passes the submitted document through NormalizeNodesAsync,
 * which validates it with PageDocumentValidator and keeps only its node list. Reads wrap that
 * stored array back into a document with schemaVersion 1, so the editor gets the same shape it
 * submits. Update, save and delete evict the block's cache tag after the database commit; create
 * does not evict anything.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Domain;
using Zenvavel.Platform.Features.PageBuilder.Models;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

public sealed class BlockService
{
    private readonly PlatformDbContext _dbContext;
    private readonly PageDocumentValidator _validator;
    private readonly ICacheTagInvalidator _cacheInvalidator;

    public BlockService(PlatformDbContext dbContext, PageDocumentValidator validator, ICacheTagInvalidator cacheInvalidator)
    {
        _dbContext = dbContext;
        _validator = validator;
        _cacheInvalidator = cacheInvalidator;
    }

    /// <summary>
    /// Sorted by name; a block that was never modified shows its CreatedOnUtc instead.
    /// </summary>
    public async Task<IReadOnlyList<BlockListItem>> GetBlocksAsync(CancellationToken cancellationToken = default)
        => await _dbContext.Set<Block>()
            .AsNoTracking()
            .OrderBy(block => block.Name)
            .Select(block => new BlockListItem(block.Id, block.Name, block.ModifiedOnUtc ?? block.CreatedOnUtc))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Returns null for an unknown id; the projection loads only the three columns needed,
    /// untracked.
    /// </summary>
    public async Task<BlockEditModel?> GetForEditAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var block = await _dbContext.Set<Block>().AsNoTracking().Where(item => item.Id == id)
            .Select(item => new { item.Id, item.Name, item.NodesJson }).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (block is null) return null;
        // The stored NodesJson is spliced raw into the wrapper, so a malformed stored value makes
        // Parse throw a JsonException rather than return null.
        using var document = JsonDocument.Parse($"{{\"schemaVersion\":1,\"nodes\":{block.NodesJson}}}");
        return new BlockEditModel
        {
            Id = block.Id,
            Name = block.Name,
            DocumentJson = JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true })
        };
    }

    /// <summary>
    /// A failed validation returns before anything is added to the context, so no row is written.
    /// Name is trimmed, and a null Name throws.
    /// </summary>
    public async Task<Result<Guid>> CreateAsync(BlockEditModel input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var normalized = await NormalizeNodesAsync(input.DocumentJson, cancellationToken).ConfigureAwait(false);
        if (normalized.IsFailure) return Result.Failure<Guid>(normalized.Error);
        var block = new Block { Name = input.Name.Trim(), NodesJson = normalized.Value };
        _dbContext.Add(block);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(block.Id);
    }

    /// <summary>
    /// The entity is loaded tracked so SaveChangesAsync picks up the assignments below. The
    /// not-found check runs before validation, so an unknown id is reported even when the document
    /// is also invalid.
    /// </summary>
    public async Task<Result> UpdateAsync(BlockEditModel input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var block = await _dbContext.Set<Block>().FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken).ConfigureAwait(false);
        if (block is null) return Result.Failure(new Error("block.not_found", "بلوک یافت نشد."));
        var normalized = await NormalizeNodesAsync(input.DocumentJson, cancellationToken).ConfigureAwait(false);
        if (normalized.IsFailure) return Result.Failure(normalized.Error);
        block.Name = input.Name.Trim();
        block.NodesJson = normalized.Value;
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(block.Id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Replaces only the nodes and leaves the name untouched, unlike UpdateAsync.
    /// </summary>
    public async Task<Result> SaveDocumentAsync(Guid id, string documentJson, CancellationToken cancellationToken = default)
    {
        var block = await _dbContext.Set<Block>().FirstOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (block is null) return Result.Failure(new Error("block.not_found", "بلوک یافت نشد."));
        var normalized = await NormalizeNodesAsync(documentJson, cancellationToken).ConfigureAwait(false);
        if (normalized.IsFailure) return Result.Failure(normalized.Error);
        block.NodesJson = normalized.Value;
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(block.Id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Eviction uses the id argument because the removed entity is no longer needed after the
    /// commit.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var block = await _dbContext.Set<Block>().FirstOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (block is null) return Result.Failure(new Error("block.not_found", "بلوک یافت نشد."));
        _dbContext.Remove(block);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(id, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// The tag is "block:" followed by the Guid in its default hyphenated form; the ValueTask is
    /// converted so callers can await it as a Task.
    /// </summary>
    private Task InvalidateAsync(Guid blockId, CancellationToken cancellationToken)
        => _cacheInvalidator.EvictAsync([$"block:{blockId}"], cancellationToken).AsTask();

    /// <summary>
    /// Anything in the document outside its node list, such as the schema version, is dropped
    /// before storage.
    /// </summary>
    private async Task<Result<string>> NormalizeNodesAsync(string documentJson, CancellationToken cancellationToken)
    {
        // The two boolean flags are passed through unchanged; their meaning is set by the
        // validator.
        var normalized = await _validator.ParseAndNormalizeAsync(documentJson, true, false, cancellationToken).ConfigureAwait(false);
        return normalized.IsFailure
            ? Result.Failure<string>(normalized.Error)
            : Result.Success(JsonSerializer.Serialize(normalized.Value.Nodes, PageBuilderJsonContext.Default.ListPageBuilderNode));
    }
}
