namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>Decides which sharing pools let a site read the network-owned rows (site 0).</summary>
public interface ISiteSharingPolicy
{
    bool IsShared(string pool);
}
