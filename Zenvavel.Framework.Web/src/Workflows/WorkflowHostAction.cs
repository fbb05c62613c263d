/*
 * Four outcomes for a workflow host: not available, step, redirect or finished.
 */
namespace Zenvavel.Framework.Web.Workflows;

public enum WorkflowHostAction
{
    NotAvailable,
    Step,
    Redirect,
    Finished
}
