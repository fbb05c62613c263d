/*
 * Abstracts the update service origin and resolves relative paths against it.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface IUpdateServiceEndpoint
{
    string BaseUrl { get; }

    bool IsProductionOrigin { get; }

    Uri Resolve(string relativePath);
}
