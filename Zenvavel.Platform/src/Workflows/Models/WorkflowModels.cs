/*
 * Immutable records that carry workflow summaries, kind options and version history to callers,
 * along with the outcomes of publishing a version and saving a draft. They hold data only and have
 * no behaviour beyond record equality.
 */
using System.Text.Json;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Models;

/// <summary>
/// Description and PublishedOnUtc are nullable, so an entry may have no description and no publish
/// time.
/// </summary>
public sealed record WorkflowListItem(
    Guid Id,
    Guid SeriesId,
    string Kind,
    string KindDisplayName,
    string Name,
    string? Description,
    int Version,
    WorkflowDefinitionStatus Status,
    bool IsActive,
    int WarningCount,
    DateTimeOffset CreatedOnUtc,
    DateTimeOffset? PublishedOnUtc);

public sealed record WorkflowKindOption(string Key, string DisplayName, string? Description, string? Icon, bool HasActive);

/// <summary>
/// Holds the same version fields as WorkflowListItem, without the series, kind, name and
/// description fields.
/// </summary>
public sealed record WorkflowVersionItem(
    Guid Id,
    int Version,
    WorkflowDefinitionStatus Status,
    bool IsActive,
    int WarningCount,
    DateTimeOffset CreatedOnUtc,
    DateTimeOffset? PublishedOnUtc);

/// <summary>Result of publishing a workflow version.</summary>
public sealed record WorkflowPublishResult(
    Guid PublishedId,
    int PublishedVersion,
    Guid NextDraftId,
    string NextDraftRowVersion,
    int Warnings);

/// <summary>Result of a draft save (row version for concurrency).</summary>
public sealed record WorkflowDraftSaveResult(string RowVersion);
