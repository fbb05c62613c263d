/*
 * Declares screens that list rows: CollectionSchema tells the app how to draw a row, and
 * QueryAsync returns one page for a MobileCollectionQuery.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen listing rows.</summary>
public interface IMobileCollectionScreen : IMobileScreen
{
    MobileCollectionSchema CollectionSchema { get; }

    Task<Result<MobileCollectionPage>> QueryAsync(
        IServiceProvider services,
        MobileCollectionQuery query,
        CancellationToken cancellationToken = default);
}
