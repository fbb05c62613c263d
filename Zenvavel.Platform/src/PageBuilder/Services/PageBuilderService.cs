/*
 * Runs the draft and publish lifecycle of page-builder documents, one document per page
 * translation, and resolves which stored version the public site or a preview renders. Document
 * bodies are kept as revision snapshots in the revision store. The PageDocument row only points at
 * the current draft and current published revision. Saving validates and normalizes the JSON,
 * captures a new revision and moves the draft pointer. Publishing moves that pointer to published.
 * Restoring re-saves an old snapshot as a fresh draft. Each write evicts the page's cache tag, and
 * the admin history view builds a structural, Persian-digit summary diff between two snapshots.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Revisions;
using Zenvavel.Framework.Web.Caching;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Domain;
using Zenvavel.Platform.Features.PageBuilder.Models;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>Draft/publish lifecycle for page-builder documents plus the public content glue.</summary>
public sealed class PageBuilderService(
    PlatformDbContext dbContext,
    PageDocumentValidator validator,
    PageDocumentReader reader,
    IPageBuilderPageContext pageContext,
    IContentRevisionStore revisions,
    ISettingsService settingsService,
    ICacheTagInvalidator cacheInvalidator
) : IPageBuilderContentAccessor, IPageBuilderLifecycle
{
    /// <summary>
    /// Shown in place of a real snapshot when a translation has no document or no readable version,
    /// so the admin editor always gets parseable JSON.
    /// </summary>
    private const string EmptyDocument = "{\"schemaVersion\":1,\"nodes\":[]}";

    /// <summary>
    /// Returns null when no document row exists, when the chosen pointer is empty, or when the
    /// reader cannot load that version for this page. Otherwise it returns the version id together
    /// with the reader's cacheability and tags.
    /// </summary>
    public async Task<PageBuilderContentReference?> ResolveAsync(
        Guid pageId,
        Guid pageTranslationId,
        bool preview,
        CancellationToken cancellationToken = default
    )
    {
        // Preview prefers the unpublished draft and falls back to the published version. Public
        // requests only ever see the published pointer. So a page with draft D and no published
        // version resolves to D in preview and to null publicly.
        var pointer = await dbContext
            .Set<PageDocument>()
            .AsNoTracking()
            .Where(document =>
                document.PageId == pageId && document.PageTranslationId == pageTranslationId)
            .Select(document =>
                preview
                    ? document.CurrentDraftVersionId ?? document.CurrentPublishedVersionId
                    : document.CurrentPublishedVersionId)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (pointer is null)
        {
            return null;
        }

        var document = await reader.GetAsync(pointer.Value, pageId, cancellationToken).ConfigureAwait(false);
        return document is null
            ? null
            : new PageBuilderContentReference(pointer.Value, document.IsFullyCacheable, document.CacheTags);
    }

    /// <summary>
    /// Returns the id of the newly captured revision, which becomes the current draft. The
    /// published pointer is left untouched, so live visitors keep the old content until
    /// PublishAsync runs.
    /// </summary>
    public async Task<Result<Guid>> SaveDraftAsync(
        Guid pageId,
        Guid pageTranslationId,
        string json,
        bool enforcePermissions = true,
        CancellationToken cancellationToken = default
    )
    {
        // Rejects a translation id that belongs to another page before any parsing or database
        // writes happen.
        if (!await pageContext.TranslationBelongsToPageAsync(pageId, pageTranslationId, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure<Guid>(new Error(
                "page_builder.translation_not_found",
                "ترجمهٔ برگه یافت نشد."
            ));
        }

        // Block references are allowed here, and permission checks can be turned off by callers
        // passing false. The validator's failure is returned to the caller unchanged.
        var parsed = await validator
            .ParseAndNormalizeAsync(json, enforcePermissions, allowBlockReferences: true, cancellationToken)
            .ConfigureAwait(false);
        if (parsed.IsFailure)
        {
            return Result.Failure<Guid>(parsed.Error);
        }

        // Stores the normalized form rather than the caller's raw text, so every snapshot has the
        // same serialized shape.
        var normalizedJson = JsonSerializer.Serialize(parsed.Value, PageBuilderJsonContext.Default.PageBuilderDocument);
        // Read before the transaction opens, so the settings lookup is not part of the
        // transaction.
        var keep = await KeepLastAsync(cancellationToken).ConfigureAwait(false);

        await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // The lookup is by translation only. A row found for this translation but a different page
        // is refused below instead of being reused.
        var document = await dbContext
            .Set<PageDocument>()
            .FirstOrDefaultAsync(item => item.PageTranslationId == pageTranslationId, cancellationToken)
            .ConfigureAwait(false);

        if (document is null)
        {
            // The new row is saved right away so it has an Id that the revision capture can use as
            // its entity id.
            document = new PageDocument { PageId = pageId, PageTranslationId = pageTranslationId };
            dbContext.Add(document);
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        else if (document.PageId != pageId)
        {
            // Nothing has been written on this path, and the transaction is disposed without a
            // commit.
            return Result.Failure<Guid>(new Error("page_builder.page_mismatch", "سند به این برگه تعلق ندارد."));
        }

        // The live published revision is pinned so that trimming history down to the keep-last
        // count can never delete what visitors are currently served.
        IReadOnlyCollection<Guid>? pins = document.CurrentPublishedVersionId is { } published
            ? [published]
            : null;

        var capture = await revisions.CaptureAsync(
            new RevisionCaptureRequest
            {
                EntityType = "page-document",
                EntityId = document.Id,
                SnapshotJson = normalizedJson,
                Reason = "draft",
                KeepLast = keep,
                PinnedRevisionIds = pins,
            },
            cancellationToken).ConfigureAwait(false);

        // Earlier drafts are not removed here. They stay in history as archived entries until
        // pruning drops them.
        document.CurrentDraftVersionId = capture.RevisionId;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        // Cache eviction happens only after commit, so a reader that repopulates the cache sees
        // the committed pointers.
        await InvalidatePageAsync(pageId, cancellationToken).ConfigureAwait(false);

        return Result.Success(capture.RevisionId);
    }

    /// <summary>
    /// Having no document, or a document without a pending draft, counts as success. That makes
    /// repeated publish calls harmless no-ops.
    /// </summary>
    public async Task<Result> PublishAsync(
        Guid pageId,
        Guid pageTranslationId,
        CancellationToken cancellationToken = default
    )
    {
        var document = await dbContext
            .Set<PageDocument>()
            .FirstOrDefaultAsync(item => item.PageId == pageId && item.PageTranslationId == pageTranslationId, cancellationToken)
            .ConfigureAwait(false);

        if (document?.CurrentDraftVersionId is not { } draftId)
        {
            return Result.Success();
        }

        // The draft revision is promoted as-is, without re-validation or a new snapshot. Clearing
        // the draft pointer makes preview fall back to this published version.
        document.CurrentPublishedVersionId = draftId;
        document.CurrentDraftVersionId = null;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var keep = await KeepLastAsync(cancellationToken).ConfigureAwait(false);
        // Only the newly published id is pinned. The previously published revision is no longer
        // protected and may be pruned if it falls outside the keep-last window.
        await revisions.PruneAsync("page-document", document.Id, keep, [draftId], cancellationToken)
            .ConfigureAwait(false);

        await InvalidatePageAsync(pageId, cancellationToken).ConfigureAwait(false);

        return Result.Success();
    }

    /// <summary>
    /// Restores by copying an old snapshot into a new draft revision, not by moving a pointer back,
    /// so history only ever grows forward and the result still needs publishing.
    /// </summary>
    public async Task<Result> RestoreAsync(
        Guid pageId,
        Guid pageTranslationId,
        Guid versionId,
        CancellationToken cancellationToken = default
    )
    {
        var document = await dbContext
            .Set<PageDocument>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.PageId == pageId && item.PageTranslationId == pageTranslationId, cancellationToken)
            .ConfigureAwait(false);

        var version = document is null ? null : await revisions.GetAsync(versionId, cancellationToken).ConfigureAwait(false);
        // A revision id that exists but belongs to another entity type or another document gets
        // the same not-found error as a missing id, so ids from other documents cannot be restored
        // here.
        if (document is null
            || version is null
            || version.EntityType != "page-document"
            || version.EntityId != document.Id)
        {
            return Result.Failure(new Error("page_builder.version_not_found", "نسخه یافت نشد."));
        }

        var json = await revisions.GetSnapshotJsonAsync(versionId, cancellationToken).ConfigureAwait(false);
        if (json is null)
        {
            return Result.Failure(new Error("page_builder.version_not_found", "نسخه یافت نشد."));
        }

        // Run the current validator over the revived snapshot: new versions must satisfy today's rules.
        return await ToResultAsync(SaveDraftAsync(pageId, pageTranslationId, json, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The store receives the document's draft and published ids as pins along with the version to
    /// delete. A missing document row gives document_not_found.
    /// </summary>
    public async Task<Result> DeleteVersionAsync(
        Guid pageId,
        Guid pageTranslationId,
        Guid versionId,
        CancellationToken cancellationToken = default
    )
    {
        var document = await dbContext
            .Set<PageDocument>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.PageId == pageId && item.PageTranslationId == pageTranslationId, cancellationToken)
            .ConfigureAwait(false);

        return document is null
            ? Result.Failure(new Error("page_builder.document_not_found", "سند برگه یافت نشد."))
            : await revisions.DeleteAsync("page-document", document.Id, versionId, PinsOf(document), cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// On success, carries the integer the store's ClearAsync returns. The current draft and
    /// published ids are passed as pins.
    /// </summary>
    public async Task<Result<int>> ClearHistoryAsync(
        Guid pageId,
        Guid pageTranslationId,
        CancellationToken cancellationToken = default
    )
    {
        var document = await dbContext
            .Set<PageDocument>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.PageId == pageId && item.PageTranslationId == pageTranslationId, cancellationToken)
            .ConfigureAwait(false);

        return document is null
            ? Result.Failure<int>(new Error("page_builder.document_not_found", "سند برگه یافت نشد."))
            : Result.Success(await revisions.ClearAsync("page-document", document.Id, PinsOf(document), cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// Builds the admin history page. When both fromId and toId are given, it also adds a
    /// comparison between them.
    /// </summary>
    public async Task<PageVersionsViewModel> GetVersionsAsync(
        Guid pageId,
        Guid pageTranslationId,
        Guid? fromId = null,
        Guid? toId = null,
        CancellationToken cancellationToken = default
    )
    {
        var document = await dbContext
            .Set<PageDocument>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.PageId == pageId && item.PageTranslationId == pageTranslationId, cancellationToken)
            .ConfigureAwait(false);

        // A translation that has never been saved gets an empty history and the empty document,
        // not an error.
        if (document is null)
        {
            return new PageVersionsViewModel
            {
                PageId = pageId,
                PageTranslationId = pageTranslationId,
                DocumentJson = Pretty(EmptyDocument),
            };
        }

        var history = await revisions.GetHistoryAsync("page-document", document.Id, cancellationToken)
            .ConfigureAwait(false);

        var versions = history
            .Select(entry => new PageVersionListItem(
                entry.Id,
                entry.RevisionNumber,
                StatusOf(entry.Id, document),
                entry.CreatedOnUtc,
                IsCurrentDraft: entry.Id == document.CurrentDraftVersionId,
                IsCurrentPublished: entry.Id == document.CurrentPublishedVersionId))
            .ToList();

        // The editor is seeded the same way as a preview: draft first, then published, then the
        // empty document. The empty document is also used if the snapshot is missing from the
        // store.
        var currentJson = document.CurrentDraftVersionId ?? document.CurrentPublishedVersionId;
        var json = currentJson is null
            ? EmptyDocument
            : await revisions.GetSnapshotJsonAsync(currentJson.Value, cancellationToken).ConfigureAwait(false) ?? EmptyDocument;

        IReadOnlyList<RevisionCompareField> comparison = [];
        // A comparison is only built when both ids are in this document's own history, so ids from
        // other documents cannot be diffed through this page. If either snapshot has no JSON, the
        // comparison stays empty.
        if (fromId is { } from && toId is { } to && versions.Select(item => item.Id).ToHashSet().Contains(from)
            && versions.Select(item => item.Id).ToHashSet().Contains(to))
        {
            var beforeJson = await revisions.GetSnapshotJsonAsync(from, cancellationToken).ConfigureAwait(false);
            var afterJson = await revisions.GetSnapshotJsonAsync(to, cancellationToken).ConfigureAwait(false);
            if (beforeJson is not null && afterJson is not null)
            {
                comparison = BuildComparison(beforeJson, afterJson);
            }
        }

        return new PageVersionsViewModel
        {
            PageId = pageId,
            PageTranslationId = pageTranslationId,
            DocumentJson = Pretty(json),
            Versions = versions,
            FromVersionId = fromId,
            ToVersionId = toId,
            Comparison = comparison,
        };
    }

    /// <summary>Admin-side structural diff between two snapshots — deliberately over structure, not pixels.</summary>
    private static IReadOnlyList<RevisionCompareField> BuildComparison(string beforeJson, string afterJson)
    {
        // Each summary field is already a display string, so the changed flags below compare
        // rendered text, digits included.
        var before = Summarize(beforeJson);
        var after = Summarize(afterJson);

        // The final row compares the indented form of both snapshots, so differences in whitespace
        // alone are not marked as changes.
        return
        [
            Field("تعداد بخش\u200Cها", before.Sections, after.Sections),
            Field("تعداد المان\u200Cها", before.Elements, after.Elements),
            Field("ویجت\u200Cها", before.Widgets, after.Widgets),
            Field("حجم سند", before.Size, after.Size),
            new RevisionCompareField("سند (JSON)", Pretty(beforeJson), Pretty(afterJson),
                !string.Equals(Pretty(beforeJson), Pretty(afterJson), StringComparison.Ordinal), Monospace: true),
        ];
    }

    /// <summary>
    /// A row is marked changed when its two display strings differ under ordinal comparison.
    /// </summary>
    private static RevisionCompareField Field(string label, string before, string after) =>
        new(label, before, after, !string.Equals(before, after, StringComparison.Ordinal));

    /// <summary>
    /// Sections counts top-level nodes only. Elements counts every node at any depth. Size is the
    /// character length of the raw JSON. If the JSON cannot be deserialized, it still reports the
    /// length and shows zero counts and a dash for widgets.
    /// </summary>
    private static DocumentSummary Summarize(string json)
    {
        PageBuilderDocument? document;
        try
        {
            document = JsonSerializer.Deserialize(json, PageBuilderJsonContext.Default.PageBuilderDocument);
        }
        catch (JsonException)
        {
            return new DocumentSummary("۰", "۰", "—", ToFa(json.Length));
        }

        if (document is null)
        {
            return new DocumentSummary("۰", "۰", "—", ToFa(json.Length));
        }

        var all = Flatten(document.Nodes).ToList();
        // Groups widget nodes that have a name and lists them most-used first, as name ×count. For
        // example, three hero widgets and one form widget become "hero ×۳، form ×۱".
        var widgets = all
            .Where(node => node.Type == "widget" && !string.IsNullOrWhiteSpace(node.WidgetName))
            .GroupBy(node => node.WidgetName!, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .Select(group => $"{group.Key} ×{ToFa(group.Count())}")
            .ToList();

        return new DocumentSummary(ToFa(document.Nodes.Count), ToFa(all.Count),
            widgets.Count == 0 ? "—" : string.Join("، ", widgets), ToFa(json.Length));
    }

    /// <summary>
    /// Depth-first, pre-order walk: each node is yielded before its descendants. A section holding
    /// two columns with one widget each yields five nodes.
    /// </summary>
    private static IEnumerable<PageBuilderNode> Flatten(IEnumerable<PageBuilderNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Flatten(node.Children))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Formats with the invariant culture first, so the Persian-digit conversion always starts from
    /// plain ASCII digits whatever the server culture.
    /// </summary>
    private static string ToFa(int value) => value.ToString(CultureInfo.InvariantCulture).ToPersianDigits();

    /// <summary>
    /// Evicts the single page-level tag. It is shared by all of the page's translations, so saving
    /// one translation also evicts the cached output of the others.
    /// </summary>
    public Task InvalidatePageAsync(Guid pageId, CancellationToken cancellationToken = default) =>
        cacheInvalidator.EvictAsync([$"page:{pageId}"], cancellationToken).AsTask();

    /// <summary>Resolves the admin's configured history depth.</summary>
    private async Task<int> KeepLastAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsService.GetAsync<RevisionSettings>(cancellationToken).ConfigureAwait(false);
        return settings.KeepLastRevisions;
    }

    /// <summary>
    /// Published is checked first, so a revision matching both pointers shows as published. Any
    /// revision matching neither pointer is archived.
    /// </summary>
    private static string StatusOf(Guid revisionId, PageDocument document)
    {
        if (revisionId == document.CurrentPublishedVersionId)
        {
            return "published";
        }

        return revisionId == document.CurrentDraftVersionId ? "draft" : "archived";
    }

    /// <summary>Revisions the document still serves from must survive any pruning sweep.</summary>
    private static IReadOnlyCollection<Guid> PinsOf(PageDocument document)
    {
        // Holds zero, one or two ids. It is empty for a document with no draft and no published
        // version, and in that case nothing is pinned.
        var pins = new List<Guid>(2);
        if (document.CurrentDraftVersionId is { } draft)
        {
            pins.Add(draft);
        }

        if (document.CurrentPublishedVersionId is { } published)
        {
            pins.Add(published);
        }

        return pins;
    }

    /// <summary>
    /// Drops the revision id from SaveDraftAsync's result and keeps only success or the original
    /// error.
    /// </summary>
    private static async Task<Result> ToResultAsync(Task<Result<Guid>> operation)
    {
        var result = await operation.ConfigureAwait(false);
        return result.IsSuccess ? Result.Success() : Result.Failure(result.Error);
    }

    /// <summary>
    /// Re-indents JSON for display. Parsing and writing back through JsonDocument keeps the values
    /// but resets the whitespace.
    /// </summary>
    private static string Pretty(string json)
    {
        using var document = JsonDocument.Parse(json);
        return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
    }

    private sealed record DocumentSummary(string Sections, string Elements, string Widgets, string Size);
}
