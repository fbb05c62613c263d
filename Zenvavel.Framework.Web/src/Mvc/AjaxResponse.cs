using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Zenvavel.Framework.Web.Mvc;

/// <summary>
/// The uniform envelope every Zenvavel AJAX action returns: <c>{ success, message, data, errors }</c>.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Errors"/> maps a model-state key (use <c>""</c> for form-level errors) to the messages
/// that belong to it, e.g. <c>{ "email": ["ایمیل نامعتبر است"], "": ["رمز عبور اشتباه است"] }</c>.
/// It is produced by <see cref="AjaxControllerExtensions.AjaxValidationFailure"/> and
/// <see cref="AjaxControllerExtensions.AjaxFailure"/>.
/// </para>
/// </remarks>
/// <param name="Success">Whether the call succeeded.</param>
/// <param name="Message">The message shown to the user.</param>
/// <param name="Data">The optional payload.</param>
/// <param name="Errors">Field-level error messages keyed by model-state key ("" for form-level); <c>null</c> on success.</param>
public sealed record AjaxResponse(
    bool Success,
    string? Message,
    object? Data = null,
    IReadOnlyDictionary<string, string[]>? Errors = null);

/// <summary>
/// Extension methods that emit the Zenvavel <see cref="AjaxResponse"/> envelope.
/// </summary>
public static class AjaxControllerExtensions
{
    private const string RequestedWithHeader = "X-Requested-With";

    /// <summary>
    /// Whether <paramref name="request"/> carries the conventional AJAX request header
    /// (<c>X-Requested-With: XMLHttpRequest</c>).
    /// </summary>
    public static bool IsAjaxRequest(this HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The header is absent for most requests; an empty value compares unequal, so those count
        // as non-AJAX. Comparison ignores case.
        return string.Equals(request.Headers[RequestedWithHeader], "XMLHttpRequest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// <c>200</c> result of <c>{ success: true, message, data }</c>.
    /// </summary>
    public static IActionResult AjaxSuccess(this Controller controller, string message, object? data = null)
    {
        ArgumentNullException.ThrowIfNull(controller);
        // Errors stays null here, so success replies serialize without field errors.
        return new OkObjectResult(new AjaxResponse(true, message, data));
    }

    /// <summary>
    /// Failure result of <c>{ success: false, message, errors }</c> at the given status code (default
    /// <c>422 Unprocessable Entity</c>) - pass <paramref name="errors"/> to give field-level feedback.
    /// </summary>
    public static IActionResult AjaxFailure(
        this Controller controller,
        string message,
        int statusCode = StatusCodes.Status422UnprocessableEntity,
        object? data = null,
        IReadOnlyDictionary<string, string[]>? errors = null)
    {
        ArgumentNullException.ThrowIfNull(controller);
        // Any status code is honoured, including 2xx, so success: false in the body is the only
        // reliable failure flag.
        return new ObjectResult(new AjaxResponse(false, message, data, errors))
        {
            StatusCode = statusCode,
        };
    }

    /// <summary>
    /// Failure result of <c>{ success: false, message, errors }</c> built from the controller's
    /// current <see cref="ModelStateDictionary"/>. Keys are the model-state keys of the invalid entries
    /// (the empty key <c>""</c> holds form-level errors), values are each key's distinct error messages
    /// in order.
    /// </summary>
    public static IActionResult AjaxValidationFailure(
        this Controller controller,
        string message = "اطلاعات فرم معتبر نیست. موارد مشخص\u200Cشده را بررسی کنید.",
        object? data = null)
    {
        ArgumentNullException.ThrowIfNull(controller);

        // Only entries marked Invalid become keys; valid and unvalidated fields are left out, so
        // an empty dictionary is possible when nothing failed validation.
        var errors = controller.ModelState
            .Where(item => item.Value?.ValidationState == ModelValidationState.Invalid)
            .ToDictionary(
                item => item.Key,
                item => item.Value!.Errors
                    .Select(error => string.IsNullOrWhiteSpace(error.ErrorMessage)
                        ? "مقدار واردشده معتبر نیست."
                        : error.ErrorMessage)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray(),
                StringComparer.Ordinal);

        // Always 422 regardless of what AjaxFailure defaults to, so clients can tell validation
        // failures apart.
        return controller.AjaxFailure(message, StatusCodes.Status422UnprocessableEntity, data, errors);
    }
}
