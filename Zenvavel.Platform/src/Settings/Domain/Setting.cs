using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Settings.Domain;

/// <summary>A row in the module-owned key→document settings store: one payload per <c>{Name}Settings</c>.</summary>
[SiteNetworkRows]
public sealed class Setting : IAuditable, ISiteScoped
{
	/// <summary>The row key - the document name, i.e. <c>nameof(SettingsType)</c>.</summary>
	public required string Key { get; set; }

	/// <summary>The assembly that declared the document - for the admin screen's ownership column.</summary>
	public required string Owner { get; set; }

	/// <summary>Optimistic concurrency token, starting at 1 on first save.</summary>
	public int Version { get; set; }

	/// <summary>The JSON document.</summary>
	public required string Payload { get; set; }

	/// <inheritdoc />
	public DateTimeOffset CreatedOnUtc { get; set; }

	/// <inheritdoc />
	public Guid? CreatedById { get; set; }

	/// <inheritdoc />
	public DateTimeOffset? ModifiedOnUtc { get; set; }

	/// <inheritdoc />
	public Guid? ModifiedById { get; set; }
}
