using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows;

/// <summary>
/// Controller-level switch on <see cref="WorkflowOptions.Enabled"/>: turns a request away with 404
/// when the feature is off, instead of hiding it from navigation and hoping nobody gets here by
/// any other route. Sits alongside [RequiresPermission], not in place of it — that one answers "are you allowed to
/// use this", this one answers "is the feature on at all".
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class RequireWorkflowsEnabledAttribute : Attribute, IResourceFilter
{
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        // The check runs before model binding because this is a resource filter; setting Result
        // short-circuits the rest of the pipeline, including the action.
        ArgumentNullException.ThrowIfNull(context);

        // A resource filter rather than an action filter, so it runs before model binding.
        //
        // Reads IOptions<> on every request rather than caching the value at registration.
        if (!context.HttpContext.RequestServices.GetRequiredService<IOptions<Zenvavel.Framework.Core.Workflows.WorkflowOptions>>().Value.Enabled)
            context.Result = new NotFoundResult();
    }

    public void OnResourceExecuted(ResourceExecutedContext context)
    {
    }
}
