namespace Zenvavel.Framework.Core.Updates;

/// <summary>Resolves the update service origin from its setting (<c>Zenvavel:Updates:ServiceUrl</c>).</summary>
public static class ZenvavelVersionService
{
    /// <summary>
    /// The configured http(s) address without query or fragment. There is no built-in address: a
    /// blank or malformed setting throws.
    /// </summary>
    public static string ResolveBaseUrl(string? serviceUrl, bool withTrailingSlash)
    {
        if (string.IsNullOrWhiteSpace(serviceUrl)
            || !Uri.TryCreate(serviceUrl.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException(
                "The update service address (Zenvavel:Updates:ServiceUrl) is not set to an absolute http(s) URL.");
        }
        var baseUrl = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        return withTrailingSlash ? baseUrl + "/" : baseUrl;
    }
}
