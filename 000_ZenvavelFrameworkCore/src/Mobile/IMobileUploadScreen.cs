using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen that takes files in resumable chunks.</summary>
public interface IMobileUploadScreen : IMobileScreen
{
    Task<Result> AbortUploadAsync(IServiceProvider services, string sessionId, CancellationToken cancellationToken = default);
}
