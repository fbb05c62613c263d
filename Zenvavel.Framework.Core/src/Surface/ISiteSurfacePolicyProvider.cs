namespace Zenvavel.Framework.Core.Surface;

/// <summary>Reads the deployment's current surface policy.</summary>
public interface ISiteSurfacePolicyProvider
{
    ValueTask<SiteSurfacePolicy> GetPolicyAsync(CancellationToken cancellationToken = default);
}
