/*
 * Manages workflow definitions through the EF Core context: creating drafts, saving draft graphs
 * under optimistic concurrency, publishing a draft as the active version while opening the next
 * draft in the same series, and deactivating, deleting and renaming definitions. Save and publish
 * take a base64 row version token that the caller got from an earlier save or publish, and each
 * returns a fresh token. A token that is missing, cannot be parsed or is stale yields the
 * Concurrent error. Publish, deactivate and delete each invalidate the compiler's entry for the
 * definition, evict hybrid cache entries tagged for active workflows and write an activity log
 * entry.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Workflows.Domain;
using Zenvavel.Platform.Features.Workflows.Models;

namespace Zenvavel.Platform.Features.Workflows.Services;

/// <summary>Lifecycle and concurrency rules for workflow definitions.</summary>
public sealed class WorkflowAdminService(
    PlatformDbContext db,
    IWorkflowCompiler compiler,
    IWorkflowKindRegistry kinds,
    HybridCache cache,
    IActivityLogger activityLogger,
    ICurrentUser currentUser,
    IClock clock)
{
    public async Task<Result<Guid>> CreateAsync(string kind, string name, string? description, CancellationToken cancellationToken = default)
    {
        // An unregistered kind fails with KindUnknown before anything is written.
        WorkflowKindDescriptor? descriptor = kinds.Find(kind);
        if (descriptor is null)
            return Result.Failure<Guid>(WorkflowErrors.KindUnknown(kind));

        // The kind's own DefaultGraph factory takes precedence; kinds without one get the
        // start-to-end starter graph.
        WorkflowGraph graph = descriptor.DefaultGraph?.Invoke() ?? StarterGraph();
        // Each created definition opens a new series at version 1 in Draft status, and a blank
        // name falls back to the kind's display name.
        WorkflowDefinition definition = new()
        {
            Kind = descriptor.Key,
            Name = string.IsNullOrWhiteSpace(name) ? descriptor.DisplayName : name.Trim(),
            Description = description?.Trim(),
            SeriesId = Guid.CreateVersion7(),
            Version = 1,
            Status = WorkflowDefinitionStatus.Draft,
            GraphJson = WorkflowGraphJson.Serialize(graph)
        };

        db.Add(definition);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The log call gets a default token rather than the caller's, so a cancellation arriving
        // after the row is saved does not skip the log entry.
        await activityLogger.LogAsync("workflow.create", "WorkflowDefinition", definition.Id.ToString(), definition.Name, cancellationToken: default).ConfigureAwait(false);
        return definition.Id;
    }

    public async Task<Result<WorkflowDraftSaveResult>> SaveDraftAsync(Guid id, WorkflowGraph graph, string rowVersion, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graph);

        // A token that cannot be parsed is reported as a concurrency conflict, not as a validation
        // error.
        if (!TryParseRowVersion(rowVersion, out byte[] expectedRowVersion))
            return Result.Failure<WorkflowDraftSaveResult>(WorkflowErrors.Concurrent);

        WorkflowDefinition? definition = await db.Set<WorkflowDefinition>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (definition is null)
            return Result.Failure<WorkflowDraftSaveResult>(WorkflowErrors.DefinitionNotFound);
        if (definition.Status != WorkflowDefinitionStatus.Draft)
            return Result.Failure<WorkflowDraftSaveResult>(WorkflowErrors.VersionNotEditable);
        // Comparing in memory first rejects a stale token without issuing a write; a stored null
        // or empty row version also counts as a conflict.
        if (definition.RowVersion is not { Length: > 0 } currentRowVersion ||
            !currentRowVersion.AsSpan().SequenceEqual(expectedRowVersion))
            return Result.Failure<WorkflowDraftSaveResult>(WorkflowErrors.Concurrent);

        // Setting the original value makes the save's concurrency check compare against the token
        // the caller sent, so a write by another user between the load and this save raises
        // DbUpdateConcurrencyException.
        db.Entry(definition).Property(item => item.RowVersion).OriginalValue = expectedRowVersion;
        definition.GraphJson = WorkflowGraphJson.Serialize(graph);
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            return Result.Failure<WorkflowDraftSaveResult>(WorkflowErrors.Concurrent);
        }

        // The row version read back after the save becomes the caller's next token.
        // EncodeRowVersion throws if none came back.
        return new WorkflowDraftSaveResult(EncodeRowVersion(definition.RowVersion));
    }

    public async Task<Result<WorkflowPublishResult>> PublishAsync(Guid id, string rowVersion, CancellationToken cancellationToken = default)
    {
        if (!TryParseRowVersion(rowVersion, out byte[] expectedRowVersion))
            return Result.Failure<WorkflowPublishResult>(WorkflowErrors.Concurrent);

        WorkflowDefinition? draft = await db.Set<WorkflowDefinition>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (draft is null)
            return Result.Failure<WorkflowPublishResult>(WorkflowErrors.DefinitionNotFound);
        if (draft.Status != WorkflowDefinitionStatus.Draft)
            return Result.Failure<WorkflowPublishResult>(WorkflowErrors.VersionNotEditable);
        if (draft.RowVersion is not { Length: > 0 } currentRowVersion ||
            !currentRowVersion.AsSpan().SequenceEqual(expectedRowVersion))
            return Result.Failure<WorkflowPublishResult>(WorkflowErrors.Concurrent);

        // The checks above match SaveDraftAsync: only a Draft whose token matches can be
        // published.
        db.Entry(draft).Property(item => item.RowVersion).OriginalValue = expectedRowVersion;

        WorkflowGraph graph = WorkflowGraphJson.Deserialize(draft.GraphJson);
        // Compilation happens before the transaction, so a graph that cannot run returns
        // NotRunnable without writing anything.
        CompiledWorkflow compiled = compiler.Compile(graph, draft.Id, draft.Kind, draft.Version);
        if (!compiled.CanRun)
            return Result.Failure<WorkflowPublishResult>(WorkflowErrors.NotRunnable);

        int warnings = compiled.Diagnostics.Count(diagnostic => diagnostic.Severity == WorkflowDiagnosticSeverity.Warning);
        DateTimeOffset now = clock.UtcNow;
        // A kind that is no longer registered is treated as single-active.
        bool singleActive = kinds.Find(draft.Kind)?.SingleActive ?? true;

        // One transaction covers superseding, activation and the next draft. If a conflict throws,
        // disposal without commit rolls back the bulk update as well.
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = await db.Database
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        draft.Status = WorkflowDefinitionStatus.Active;
        draft.IsActive = true;
        draft.PublishedOnUtc = now;
        draft.PublishedById = currentUser.UserId;
        draft.WarningCount = warnings;

        // The follow-on draft copies the published graph into the same series. Publishing version
        // 3 leaves version 3 active and creates a version 4 draft.
        WorkflowDefinition next = new()
        {
            Kind = draft.Kind,
            Name = draft.Name,
            Description = draft.Description,
            SeriesId = draft.SeriesId,
            Version = draft.Version + 1,
            Status = WorkflowDefinitionStatus.Draft,
            GraphJson = draft.GraphJson
        };

        try
        {
            if (singleActive)
            {
                // ExecuteUpdateAsync runs directly in the database, outside the change tracker. It
                // filters only by kind, so active definitions of other series of the same kind are
                // also marked Superseded. The draft itself is excluded.
                await db.Set<WorkflowDefinition>()
                    .Where(item => item.Kind == draft.Kind && item.IsActive && item.Id != draft.Id)
                    .ExecuteUpdateAsync(setters => setters
                        .SetProperty(item => item.IsActive, false)
                        .SetProperty(item => item.Status, WorkflowDefinitionStatus.Superseded), cancellationToken)
                    .ConfigureAwait(false);
            }

            // The draft's concurrency-checked update is saved before the next draft is added, so a
            // conflict surfaces before the new row is tracked. The second save then assigns the
            // new draft its row version.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            db.Add(next);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            return Result.Failure<WorkflowPublishResult>(WorkflowErrors.Concurrent);
        }

        // The compiler and cache are invalidated only after a successful commit.
        compiler.Invalidate(draft.Id);
        await cache.RemoveByTagAsync("zenvavel-workflow-active", cancellationToken).ConfigureAwait(false);
        await activityLogger.LogAsync("workflow.publish", "WorkflowDefinition", draft.Id.ToString(), $"v{draft.Version}", cancellationToken: default).ConfigureAwait(false);
        // The result carries the new draft's id and token, so the editor continues on the draft
        // rather than on the now-active version.
        return new WorkflowPublishResult(
            draft.Id,
            draft.Version,
            next.Id,
            EncodeRowVersion(next.RowVersion),
            warnings);
    }

    /// <summary>
    /// Only IsActive is cleared and Status is left as it was. No token is checked.
    /// </summary>
    public async Task<Result> DeactivateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        WorkflowDefinition? definition = await db.Set<WorkflowDefinition>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (definition is null)
            return Result.Failure(WorkflowErrors.DefinitionNotFound);

        definition.IsActive = false;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await cache.RemoveByTagAsync("zenvavel-workflow-active", cancellationToken).ConfigureAwait(false);
        compiler.Invalidate(definition.Id);
        await activityLogger.LogAsync("workflow.deactivate", "WorkflowDefinition", definition.Id.ToString(), definition.Name, cancellationToken: default).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>Removes an inactive definition. Active definitions must be deactivated first.</summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        WorkflowDefinition? definition = await db.Set<WorkflowDefinition>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);

        if (definition is null)
            return Result.Failure(WorkflowErrors.DefinitionNotFound);
        // Deletion is gated on IsActive, not on Status, so a deactivated definition can be deleted
        // whatever its status.
        if (definition.IsActive)
            return Result.Failure(WorkflowErrors.CannotDeleteActive);

        db.Remove(definition);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        compiler.Invalidate(definition.Id);
        await cache.RemoveByTagAsync("zenvavel-workflow-active", cancellationToken).ConfigureAwait(false);
        await activityLogger.LogAsync("workflow.delete", "WorkflowDefinition", definition.Id.ToString(), definition.Name, cancellationToken: default).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> RenameAsync(Guid id, string name, string? description, CancellationToken cancellationToken = default)
    {
        WorkflowDefinition? definition = await db.Set<WorkflowDefinition>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            .ConfigureAwait(false);
        if (definition is null)
            return Result.Failure(WorkflowErrors.DefinitionNotFound);

        // A blank name keeps the current one, but the description is always overwritten, so
        // passing null clears it.
        definition.Name = string.IsNullOrWhiteSpace(name) ? definition.Name : name.Trim();
        definition.Description = description?.Trim();
        // Renaming does not touch the compiler, the cache or the activity log.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// The starter graph has two nodes joined by one edge from the start node's "out" port to the
    /// end node.
    /// </summary>
    private static WorkflowGraph StarterGraph() =>
        new()
        {
            Nodes =
            [
                new WorkflowNode { Id = "start", Activity = "core.start", X = 520, Y = 200 },
                new WorkflowNode { Id = "end", Activity = "core.end", X = 120, Y = 200 }
            ],
            Edges =
            [
                new WorkflowEdge { From = "start", Port = "out", To = "end" }
            ]
        };

    /// <summary>
    /// The parsed token is empty whenever false is returned.
    /// </summary>
    private static bool TryParseRowVersion(string? value, out byte[] rowVersion)
    {
        rowVersion = [];
        // 88 characters is the longest base64 text that fits the 64-byte buffer (22 groups of 4
        // characters, each decoding to 3 bytes, less padding).
        if (string.IsNullOrWhiteSpace(value) || value.Length > 88)
            return false;

        Span<byte> buffer = stackalloc byte[64];
        // Text that decodes to zero bytes is rejected. An 8-byte token arrives as 12 characters
        // and decodes to 8 bytes.
        if (!Convert.TryFromBase64String(value, buffer, out int writtenBytes) || writtenBytes == 0)
            return false;

        // The decoded bytes are copied off the stack buffer into an array, because the buffer
        // cannot outlive the method.
        rowVersion = buffer[..writtenBytes].ToArray();
        return true;
    }

    /// <summary>
    /// Encodes the database's token for the caller and throws if the row came back with no row
    /// version.
    /// </summary>
    private static string EncodeRowVersion(byte[]? rowVersion) =>
        rowVersion is not { Length: > 0 }
            ? throw new InvalidOperationException("The database did not return a workflow row version.")
            : Convert.ToBase64String(rowVersion);
}
