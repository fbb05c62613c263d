namespace Zenvavel.Framework.Core.Jobs;

public interface IWorkflowExecutionStore
{
}
