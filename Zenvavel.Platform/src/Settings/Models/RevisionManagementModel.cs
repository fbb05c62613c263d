using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Infrastructure.Revisions;

namespace Zenvavel.Platform.Features.Settings.Models;

/// <summary>View model for the revision settings page: the saved settings plus live per-type counts.</summary>
public sealed class RevisionManagementModel
{
	/// <summary>The saved retention thresholds.</summary>
	public required RevisionSettings Settings { get; init; }

	/// <summary>The per-entity-type revision counts.</summary>
	public IReadOnlyList<RevisionTypeStat> Stats { get; init; } = [];

	/// <summary>The stored revisions across every entity type.</summary>
	public int TotalRevisions => Stats.Sum(stat => stat.RevisionCount);

	/// <summary>The entities with at least one stored revision, across every type.</summary>
	public int TotalEntities => Stats.Sum(stat => stat.EntityCount);

	/// <summary>The Persian label of a revisionable type (falling back to the raw type name).</summary>
	public static string DisplayName(string entityType) => entityType switch
	{
		"post" => "مطالب",
		"page-document" => "برگه\u200Cها (صفحه\u200Cساز)",
		_ => entityType
	};
}
