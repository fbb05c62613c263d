/*
 * Stores and reads page-builder templates through the EF Core context. Reads use no-tracking
 * queries that project only the needed columns. Saving checks the name and kind, runs the incoming
 * JSON through PageDocumentValidator, and then persists only the normalized node list. Deletion
 * loads the entity first, so an unknown id becomes a not-found failure rather than an exception.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Domain;
using Zenvavel.Platform.Features.PageBuilder.Models;
using System.Text.Json;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

public sealed class TemplateService(PlatformDbContext dbContext, PageDocumentValidator validator)
{
    private readonly PlatformDbContext _dbContext = dbContext;
    private readonly PageDocumentValidator _validator = validator;

    public async Task<IReadOnlyList<TemplateListItem>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Templates that were never modified fall back to their creation time, and that same value
        // drives both the sort order and the reported timestamp.
        return await _dbContext.Set<Template>()
            .AsNoTracking()
            .OrderByDescending(template => template.ModifiedOnUtc ?? template.CreatedOnUtc)
            .Select(template => new TemplateListItem(template.Id, template.Name, template.Kind, template.ModifiedOnUtc ?? template.CreatedOnUtc))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<string?> GetNodesJsonAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Returns null when no template has this id, because FirstOrDefault over a string
        // projection yields null.
        return await _dbContext.Set<Template>()
            .AsNoTracking()
            .Where(template => template.Id == id)
            .Select(template => template.NodesJson)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<string?> GetNameAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _dbContext.Set<Template>()
            .AsNoTracking()
            .Where(template => template.Id == id)
            .Select(template => template.Name)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<Result<Guid>> SaveAsync(string name, string kind, string? documentJson, CancellationToken cancellationToken = default)
    {
        // Length is checked on the untrimmed name, so 198 characters plus three spaces (201 in
        // total) fails even though it would be stored as 198.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200)
        {
            return Result.Failure<Guid>(new Error("template.name", "نام قالب معتبر نیست."));
        }

        if (kind is not ("section" or "page"))
        {
            return Result.Failure<Guid>(new Error("template.kind", "نوع قالب معتبر نیست."));
        }

        var document = await _validator.ParseAndNormalizeAsync(documentJson, true, false, cancellationToken).ConfigureAwait(false);
        if (document.IsFailure)
        {
            return Result.Failure<Guid>(document.Error);
        }

        var template = new Template
        {
            Name = name.Trim(),
            Kind = kind,
            NodesJson = JsonSerializer.Serialize(document.Value.Nodes, PageBuilderJsonContext.Default.ListPageBuilderNode)
        };
        _dbContext.Add(template);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(template.Id);
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Unlike the reads, this query is tracked, because Remove and SaveChangesAsync act on the
        // loaded entity.
        var template = await _dbContext.Set<Template>().FirstOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (template is null)
        {
            return Result.Failure(new Error("template.not_found", "قالب یافت نشد."));
        }

        _dbContext.Remove(template);
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }
}
