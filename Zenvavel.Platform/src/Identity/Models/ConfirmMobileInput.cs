/*
 * Carries a mobile confirmation round trip: only ConfirmationId and Code are bound from the
 * request, while the masked destination, code length and both countdowns are set by server code
 * for display and are excluded from binding and validation.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Web.Mvc;

namespace Zenvavel.Platform.Features.Identity.Models;

/// <summary>
/// Input model for mobile number confirmation — binds the OTP code fields.
/// </summary>
public sealed class ConfirmMobileInput
{
	public Guid ConfirmationId { get; set; }

	[BindNever]
	[ValidateNever]
	public string MaskedDestination { get; set; } = string.Empty;

	/// <summary>
	/// Code is read through OtpCodeModelBinder instead of default string binding, and carries no
	/// Required attribute here.
	/// </summary>
	[Display(Name = "کد تأیید")]
	[ModelBinder(typeof(OtpCodeModelBinder))]
	public string? Code { get; set; }

	/// <summary>
	/// Stays 6 unless server code sets another length.
	/// </summary>
	[BindNever]
	[ValidateNever]
	public int CodeLength { get; set; } = 6;

	[BindNever]
	[ValidateNever]
	public int SecondsUntilExpiry { get; set; }

	[BindNever]
	[ValidateNever]
	public int SecondsUntilResend { get; set; }
}
