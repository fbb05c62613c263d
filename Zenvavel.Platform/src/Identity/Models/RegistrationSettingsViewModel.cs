/*
 * Backs the registration settings form: only Settings and Flow are bound from posted data.
 * Workflow presence, the workflows link, the default email body and the per-channel entries are
 * set at construction for display.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class RegistrationSettingsViewModel
{
	[BindNever]
	[ValidateNever]
	public bool HasPublishedWorkflow { get; init; }

	/// <summary>
	/// Stays /admin/workflows unless an initializer supplies another path.
	/// </summary>
	[BindNever]
	[ValidateNever]
	public string WorkflowsUrl { get; init; } = "/admin/workflows";

	[BindNever]
	[ValidateNever]
	public string DefaultEmailBody { get; init; } = string.Empty;

	public RegistrationConfirmationSettings Settings { get; set; } = new();

	public RegistrationFlowSettings Flow { get; set; } = new();

	[BindNever]
	[ValidateNever]
	public IReadOnlyList<RegistrationChannelViewModel> Channels { get; init; } = Array.Empty<RegistrationChannelViewModel>();
}
