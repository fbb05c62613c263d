using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Api;

/// <summary>Reports on and rotates the token-signing key.</summary>
public interface IApiSigningKeyManager
{
    ApiSigningKeyStatus GetStatus();

    Task<Result> RotateAsync(CancellationToken cancellationToken = default);
}
