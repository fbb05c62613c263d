/*
 * Exposes the system's current version as one string.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface ISystemVersionProvider
{
    string CurrentVersion { get; }
}
