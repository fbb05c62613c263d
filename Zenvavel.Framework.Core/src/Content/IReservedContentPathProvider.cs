namespace Zenvavel.Framework.Core.Content;

/// <summary>Claims public paths for a feature's own routes, so no content item can take them.</summary>
public interface IReservedContentPathProvider
{
    bool IsReserved(string normalizedPath);
}
