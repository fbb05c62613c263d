/*
 * Holds either a token or a failure reason, and can be built only through the two factory methods
 * because the constructor is private.
 */
namespace Zenvavel.Framework.Core.Api;

/// <summary>The outcome of issuing or refreshing an API session.</summary>
public sealed record ApiSessionResult
{
    private ApiSessionResult(ApiTokenResult? token, ApiSessionFailure? failure)
    {
        Token = token;
        Failure = failure;
    }

    /// <summary>
    /// Success depends on the token alone, so Failure is null whenever this is true.
    /// </summary>
    public bool Succeeded => Token is not null;

    public ApiTokenResult? Token { get; }

    public ApiSessionFailure? Failure { get; }

    public static ApiSessionResult Success(ApiTokenResult token) => new(token ?? throw new ArgumentNullException(nameof(token)), null);

    public static ApiSessionResult Failed(ApiSessionFailure failure) => new(null, failure);
}
