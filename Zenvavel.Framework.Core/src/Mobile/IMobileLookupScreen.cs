using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen whose forms pick values from server-side lists.</summary>
public interface IMobileLookupScreen : IMobileScreen
{
    Task<Result<MobileLookupPage>> SearchLookupAsync(
        IServiceProvider services,
        string lookupKey,
        string? term,
        int page,
        CancellationToken cancellationToken = default);
}
