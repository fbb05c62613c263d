/*
 * Pairs one registration confirmation channel's descriptor with its readiness. Both must be
 * supplied at construction and are never bound from a request or validated.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Core.Security.Registration;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class RegistrationChannelViewModel
{
	[BindNever]
	[ValidateNever]
	public required RegistrationConfirmationChannelDescriptor Descriptor { get; init; }

	[BindNever]
	[ValidateNever]
	public required RegistrationChannelReadiness Readiness { get; init; }
}
