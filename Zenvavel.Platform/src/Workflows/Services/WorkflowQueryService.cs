/*
 * Read-only queries over workflow definitions for the list, editor, version history and kind
 * picker, each run untracked against the database context. Rows sharing a series id are versions
 * of one workflow. Display names, outcomes and provides come from the kind registry and fall back
 * to the raw kind key or empty lists when the registry has no entry. A null result means the
 * requested id was not found.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Workflows.Domain;
using Zenvavel.Platform.Features.Workflows.Models;
namespace Zenvavel.Platform.Features.Workflows.Services;
public sealed class WorkflowQueryService(PlatformDbContext db,IWorkflowKindRegistry kinds)
{
  public async Task<IReadOnlyList<WorkflowListItem>> GetListAsync(CancellationToken cancellationToken=default)
  {
    var rows=await db.Set<WorkflowDefinition>().AsNoTracking().Select(d=>new {d.SeriesId,d.Id,d.Kind,d.Name,d.Description,d.Version,d.Status,d.IsActive,d.WarningCount,d.CreatedOnUtc,d.PublishedOnUtc}).ToListAsync(cancellationToken).ConfigureAwait(false);
    // Picks one row per series: the active version if there is one, otherwise the highest version
    // number. For example, with versions 1 (active), 2 and 3, version 1 is shown; with none
    // active, version 3. Active series sort first, then newest creation time. Every definition row
    // is loaded before grouping, which happens in memory.
    return rows.GroupBy(row=>row.SeriesId).Select(series=>{var item=series.FirstOrDefault(row=>row.IsActive) ?? series.OrderByDescending(row=>row.Version).First();return new WorkflowListItem(item.Id,item.SeriesId,item.Kind,kinds.Find(item.Kind)?.DisplayName ?? item.Kind,item.Name,item.Description,item.Version,item.Status,item.IsActive,item.WarningCount,item.CreatedOnUtc,item.PublishedOnUtc);}).OrderByDescending(item=>item.IsActive).ThenByDescending(item=>item.CreatedOnUtc).ToArray();
  }
  /// <summary>
  /// Gives the id of the highest-numbered draft in the series, or null when the series has no
  /// draft.
  /// </summary>
  public async Task<Guid?> FindEditableAsync(Guid seriesId,CancellationToken cancellationToken=default) => await db.Set<WorkflowDefinition>().AsNoTracking().Where(definition=>definition.SeriesId==seriesId && definition.Status==WorkflowDefinitionStatus.Draft).OrderByDescending(definition=>definition.Version).Select(definition=>(Guid?)definition.Id).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
  /// <summary>
  /// RowVersion is sent as base64 so it can travel as text, and becomes an empty string when null.
  /// A kind missing from the registry yields empty outcome and provides lists.
  /// </summary>
  public async Task<WorkflowEditorModel?> GetEditorAsync(Guid id,bool canPublish,CancellationToken cancellationToken=default) { var row=await db.Set<WorkflowDefinition>().AsNoTracking().Where(item=>item.Id==id).Select(item=>new{item.Id,item.SeriesId,item.Name,item.Kind,item.Version,item.RowVersion,item.Status,item.IsActive}).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);if(row is null)return null;var kind=kinds.Find(row.Kind);return new WorkflowEditorModel{Id=row.Id,SeriesId=row.SeriesId,Name=row.Name,Kind=row.Kind,KindDisplayName=kind?.DisplayName ?? row.Kind,Version=row.Version,RowVersion=Convert.ToBase64String(row.RowVersion ?? []),Status=row.Status,IsActive=row.IsActive,CanPublish=canPublish,Outcomes=kind?.Outcomes ?? [],Provides=kind?.Provides ?? []}; }
  /// <summary>
  /// Resolves the series from the given id first, so null means an unknown id; otherwise it returns
  /// at most the 50 newest versions of that series.
  /// </summary>
  public async Task<IReadOnlyList<WorkflowVersionItem>?> GetVersionsAsync(Guid id,CancellationToken cancellationToken=default) { var seriesId=await db.Set<WorkflowDefinition>().AsNoTracking().Where(definition=>definition.Id==id).Select(definition=>(Guid?)definition.SeriesId).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);return seriesId is null?null:await db.Set<WorkflowDefinition>().AsNoTracking().Where(definition=>definition.SeriesId==seriesId.Value).OrderByDescending(definition=>definition.Version).Take(50).Select(definition=>new WorkflowVersionItem(definition.Id,definition.Version,definition.Status,definition.IsActive,definition.WarningCount,definition.CreatedOnUtc,definition.PublishedOnUtc)).ToListAsync(cancellationToken).ConfigureAwait(false); }
  public async Task<string?> GetGraphJsonAsync(Guid id,CancellationToken cancellationToken=default)=>await db.Set<WorkflowDefinition>().AsNoTracking().Where(definition=>definition.Id==id).Select(definition=>definition.GraphJson).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
  /// <summary>
  /// Lists every registered kind and marks it in use when any active definition has that kind,
  /// compared case-insensitively in memory.
  /// </summary>
  public async Task<IReadOnlyList<WorkflowKindOption>> GetKindOptionsAsync(CancellationToken cancellationToken=default) { var active=await db.Set<WorkflowDefinition>().AsNoTracking().Where(definition=>definition.IsActive).Select(definition=>definition.Kind).Distinct().ToListAsync(cancellationToken).ConfigureAwait(false);var result=new List<WorkflowKindOption>();result.AddRange(kinds.All.Select(kind=>new WorkflowKindOption(kind.Key,kind.DisplayName,kind.Description,kind.Icon,active.Contains(kind.Key,StringComparer.OrdinalIgnoreCase))));return result.AsReadOnly(); }
}
