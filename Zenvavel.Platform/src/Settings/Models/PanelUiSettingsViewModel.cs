using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Settings.Models;

/// <summary>
/// View model for the panel UI settings form. Adds the auth cover image selection on top of
/// <see cref="PanelUiSettings"/>.
/// </summary>
public sealed class PanelUiSettingsViewModel
{
	/// <summary>The saved panel UI settings.</summary>
	public PanelUiSettings Settings { get; set; } = new();

	/// <summary>Panel footer notice (supports {year}, {site}).</summary>
	[Required]
	[StringLength(256)]
	[Display(Name = "متن حقوقی پنل")]
	public string CopyrightText { get; set; } = "© {year} {site}. تمامی حقوق محفوظ است.";

	/// <summary>Picked (already uploaded) auth cover URL; <c>null</c>/empty removes it.</summary>
	[StringLength(1024)]
	[Display(Name = "تصویر کاور صفحات ورود")]
	public string? AuthCoverImageUrl { get; set; }
}
