/*
 * Contract that resolves a path to a redirect match, or to null.
 */
namespace Zenvavel.Framework.Web.Content;

public interface IRedirectResolver
{
    Task<RedirectMatch?> ResolveAsync(string path, CancellationToken cancellationToken = default);
}
