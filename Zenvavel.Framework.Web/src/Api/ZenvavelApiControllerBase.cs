using System.Globalization;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.DependencyInjection;

using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Api;

/// <summary>
/// Shared base for API controllers. Standardises the response envelope, validation
/// error shaping, pagination, the response culture, and the API-level guards
/// (auth, rate limit, CORS, antiforgery exemption).
/// </summary>
[ApiController]
[Produces("application/json")]
[Authorize(AuthenticationSchemes = "Bearer", Policy = "ZenvavelApiBearer")]
[EnableRateLimiting("zenvavel-api")]
[EnableCors("zenvavel-api-cors")]
[IgnoreAntiforgeryToken]
public abstract class ZenvavelApiControllerBase : ControllerBase
{
    /// <summary>Current resolved culture (e.g. fa-IR) for localized response fields.</summary>
    protected string CurrentCulture =>
        HttpContext.RequestServices.GetService<ICultureContext>()?.CurrentCulture
        ?? CultureInfo.CurrentCulture.Name;

    protected OkObjectResult ApiOk<T>(T data, ApiPageInfo? page = null) =>
        Ok(ApiResponse<T>.Ok(data, CurrentCulture, page));

    protected NotFoundObjectResult ApiNotFound(string message) =>
        NotFound(ApiResponse<object>.Fail(new ApiError("not_found", message, null), CurrentCulture));

    protected BadRequestObjectResult ApiValidation(string message, IReadOnlyDictionary<string, string[]>? fields = null) =>
        BadRequest(ApiResponse<object>.Fail(new ApiError("validation_error", message, fields), CurrentCulture));

    protected BadRequestObjectResult ApiInvalidBody(string message) =>
        ApiValidation(message, CollectModelStateErrors());

    protected IReadOnlyDictionary<string, string[]>? CollectModelStateErrors()
    {
        if (ModelState.IsValid)
        {
            return null;
        }

        var fields = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var (key, entry) in ModelState)
        {
            var errors = entry.Errors.Select(error => error.ErrorMessage).Where(message => !string.IsNullOrWhiteSpace(message)).ToArray();
            if (errors.Length > 0)
            {
                fields[key] = errors;
            }
        }

        // Returns null rather than an empty map when every invalid entry carried only blank
        // messages, so the response omits field errors.
        return fields.Count == 0 ? null : fields;
    }

    protected int NormalizePage(int page) => page < 1 ? 1 : page;

    /// <summary>
    /// Falls back to <paramref name="default"/> when the client sends a page size below 1, and caps
    /// the result at <paramref name="max"/>, so controllers can pick a per-resource default.
    /// </summary>
    protected int NormalizePageSize(int pageSize, int @default = 20, int max = 100)
    {
        // A zero or negative size takes the default, not 1; anything above max is clamped, e.g.
        // 500 becomes 100. A default above max is returned unclamped.
        return pageSize < 1 ? @default : Math.Min(pageSize, max);
    }
}
