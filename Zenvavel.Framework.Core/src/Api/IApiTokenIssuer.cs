/*
 * Turns an ApiTokenRequest into a signed access token in one synchronous call.
 */
namespace Zenvavel.Framework.Core.Api;

/// <summary>Signs access tokens.</summary>
public interface IApiTokenIssuer
{
    ApiTokenResult Issue(ApiTokenRequest request);
}
