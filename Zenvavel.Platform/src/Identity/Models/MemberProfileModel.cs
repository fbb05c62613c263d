/*
 * Holds a member's profile form: names, display name, mobile, email, national code and avatar id
 * are bound from posted data and checked by their attributes. The account facts below them (user
 * name, registration source, timestamps, confirmation flags, linked and linkable logins, avatar
 * URL, completion figures and verification requirements) are init-only and never bound or
 * validated, so they can only be set when the model is constructed. IsComplete is derived from
 * MissingFields, not stored.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Core.Validation;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class MemberProfileModel
{
	[Display(Name = "نام")]
	[Required(ErrorMessage = "نام را وارد کنید.")]
	[StringLength(80)]
	public string FirstName { get; set; } = string.Empty;

	[Display(Name = "نام خانوادگی")]
	[Required(ErrorMessage = "نام خانوادگی را وارد کنید.")]
	[StringLength(100)]
	public string LastName { get; set; } = string.Empty;

	[Display(Name = "نام نمایشی")]
	[StringLength(256)]
	public string? DisplayName { get; set; }

	/// <summary>
	/// ^09\d{9}$ needs exactly 11 digits starting with 09: 09123456789 passes, while 9123456789 or
	/// +989123456789 fail. A null or empty value skips the check.
	/// </summary>
	[Display(Name = "شماره موبایل")]
	[RegularExpression(@"^09\d{9}$", ErrorMessage = "شماره موبایل باید با ۰۹ آغاز شود و ۱۱ رقم باشد.")]
	public string? MobileNumber { get; set; }

	[Display(Name = "ایمیل")]
	[EmailAddress(ErrorMessage = "ایمیل واردشده معتبر نیست.")]
	[StringLength(256)]
	public string? Email { get; set; }

	[Display(Name = "کد ملی")]
	[NationalCode]
	public string? NationalCode { get; set; }

	[Display(Name = "تصویر پروفایل")]
	public Guid? AvatarMediaId { get; set; }

	/// <summary>
	/// From here on, properties are init-only and marked BindNever, so a posted form cannot
	/// overwrite them.
	/// </summary>
	[BindNever]
	[ValidateNever]
	public string UserName { get; init; } = string.Empty;

	[BindNever]
	[ValidateNever]
	public RegistrationSourceDescriptor? RegistrationSource { get; init; }

	[BindNever]
	[ValidateNever]
	public DateTimeOffset CreatedOnUtc { get; init; }

	[BindNever]
	[ValidateNever]
	public DateTimeOffset? ProfileCompletedOnUtc { get; init; }

	[BindNever]
	[ValidateNever]
	public bool EmailConfirmed { get; init; }

	[BindNever]
	[ValidateNever]
	public bool PhoneNumberConfirmed { get; init; }

	[BindNever]
	[ValidateNever]
	public bool HasPassword { get; init; }

	[BindNever]
	[ValidateNever]
	public IReadOnlyList<ConnectedAccount> ConnectedAccounts { get; init; } = Array.Empty<ConnectedAccount>();

	[BindNever]
	[ValidateNever]
	public IReadOnlyList<AvailableConnection> AvailableConnections { get; init; } = Array.Empty<AvailableConnection>();

	[BindNever]
	[ValidateNever]
	public string? AvatarUrl { get; init; }

	[BindNever]
	[ValidateNever]
	public int CompletionPercent { get; init; }

	[BindNever]
	[ValidateNever]
	public IReadOnlyList<string> MissingFields { get; init; } = Array.Empty<string>();

	[BindNever]
	[ValidateNever]
	public bool RequireVerifiedEmail { get; init; }

	[BindNever]
	[ValidateNever]
	public bool RequireVerifiedMobile { get; init; }

	/// <summary>
	/// True only when MissingFields is empty, so a model built without setting MissingFields keeps
	/// the default empty array and counts as complete.
	/// </summary>
	public bool IsComplete => MissingFields.Count == 0;
}
