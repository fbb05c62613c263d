using Zenvavel.Framework.Core.Scheduling;

namespace Zenvavel.Framework.Core.Jobs;

/// <summary>Declares recurring jobs that are installed at start-up.</summary>
public interface IRecurringJobProvider
{
    IEnumerable<RecurringJobDefinition> GetRecurringJobs();
}
