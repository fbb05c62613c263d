using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen drawing live figures over a time window.</summary>
public interface IMobileDashboardScreen : IMobileScreen
{
    Task<Result<MobileDashboardSnapshot>> GetDashboardAsync(IServiceProvider services, MobileDashboardQuery query,
        CancellationToken cancellationToken = default);
}
