/*
 * Validates a new password entry: it is required, must be 8 to 128 characters, and must be
 * repeated exactly in ConfirmPassword.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed class SetPasswordInput
{
	[Display(Name = "گذرواژه")]
	[Required(ErrorMessage = "گذرواژه را وارد کنید.")]
	[StringLength(128, MinimumLength = 8, ErrorMessage = "گذرواژه باید حداقل ۸ نویسه باشد.")]
	[DataType(DataType.Password)]
	public string Password { get; set; } = string.Empty;

	/// <summary>
	/// Compare checks for exact equality, so "abcdefgh" against "abcdefgH" fails.
	/// </summary>
	[Display(Name = "تکرار گذرواژه")]
	[Required(ErrorMessage = "تکرار گذرواژه را وارد کنید.")]
	[DataType(DataType.Password)]
	[Compare(nameof(Password), ErrorMessage = "گذرواژه و تکرار آن یکسان نیستند.")]
	public string ConfirmPassword { get; set; } = string.Empty;
}
