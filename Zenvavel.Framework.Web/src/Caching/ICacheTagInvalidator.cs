/*
 * Contract for evicting cached entries by tag, asynchronously.
 */
namespace Zenvavel.Framework.Web.Caching;

public interface ICacheTagInvalidator
{
    ValueTask EvictAsync(IEnumerable<string> tags, CancellationToken cancellationToken = default);
}
