namespace Zenvavel.Framework.Core.Api;

/// <summary>The envelope every API response is sent in.</summary>
/// <param name="Success">True for a success; <paramref name="Data"/> is then set and <paramref name="Error"/> is null.</param>
/// <param name="Data">The payload of a success.</param>
/// <param name="Error">The error of a failure.</param>
/// <param name="Culture">The culture the localized fields are in, when known.</param>
/// <param name="Page">Paging information for a paged list.</param>
public sealed record ApiResponse<T>(bool Success, T? Data, ApiError? Error, string? Culture, ApiPageInfo? Page)
{
    public static ApiResponse<T> Ok(T data, string? culture = null, ApiPageInfo? page = null) =>
        new(true, data, null, culture, page);

    public static ApiResponse<T> Fail(ApiError error, string? culture = null) =>
        new(false, default, error ?? throw new ArgumentNullException(nameof(error)), culture, null);
}
