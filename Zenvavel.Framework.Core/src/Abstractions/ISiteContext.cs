namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>The site the current request or job works on.</summary>
public interface ISiteContext
{
    int SiteId { get; }

    string Name { get; }
}
