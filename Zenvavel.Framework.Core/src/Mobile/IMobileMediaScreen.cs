using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen whose rows carry media the app can play.</summary>
public interface IMobileMediaScreen : IMobileScreen
{
    Task<Result<MobileMedia>> GetMediaAsync(IServiceProvider services, string id, CancellationToken cancellationToken = default);
}
