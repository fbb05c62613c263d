namespace Zenvavel.Framework.Core.Api;

/// <summary>Reads the stored API security policy.</summary>
public interface IApiSecurityPolicySource
{
    ValueTask<ApiSecurityPolicy> GetPolicyAsync(CancellationToken cancellationToken = default);
}
