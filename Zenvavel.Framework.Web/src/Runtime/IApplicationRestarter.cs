/*
 * Contract that restarts the application for a stated reason and reports the outcome as a Result.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Web.Runtime;

public interface IApplicationRestarter
{
    Result Restart(string reason);
}
