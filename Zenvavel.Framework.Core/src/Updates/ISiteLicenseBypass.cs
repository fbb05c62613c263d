/*
 * Exposes one flag saying whether the licence bypass is enabled.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface ISiteLicenseBypass
{
    bool IsEnabled { get; }
}
