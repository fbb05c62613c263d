/*
 * Lets a module hand over the mobile screens it offers as one sequence.
 */
namespace Zenvavel.Framework.Core.Mobile;

public interface IMobileScreenProvider
{
    IEnumerable<IMobileScreen> GetScreens();
}
