using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Errors;

/// <summary>The site's policy for its public error pages.</summary>
public interface IErrorPagePolicyProvider
{
    ValueTask<ErrorPagePolicy> GetPolicyAsync(CancellationToken cancellationToken = default);
}
