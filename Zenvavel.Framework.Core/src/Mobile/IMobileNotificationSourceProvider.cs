/*
 * Lets a module hand over its notification sources as one sequence.
 */
namespace Zenvavel.Framework.Core.Mobile;

public interface IMobileNotificationSourceProvider
{
    IEnumerable<IMobileNotificationSource> GetSources();
}
