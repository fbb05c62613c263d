/*
 * Serves public workflow runs at flow/{kind}: GET begins a run and POST submits a step's form,
 * both delegating to WorkflowRunHost and mapping its result to a view, a redirect or 404. A kind
 * whose HostedUrl is local is sent there instead of running here.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Framework.Web.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Controllers;

// Runs are public by design. Every POST is CSRF-checked; requests are rate limited.
[AllowAnonymous]
[Route("flow")]
[RequireWorkflowsEnabled]
[EnableRateLimiting("zenvavel-workflow-run")]
public sealed class WorkflowRunController(WorkflowRunHost host, IWorkflowKindRegistry kinds) : Controller
{
    [HttpGet("{kind}")]
    public async Task<IActionResult> Index(string kind, CancellationToken cancellationToken)
    {
        var descriptor = kinds.Find(kind);
        if (descriptor is null)
        {
            return NotFound();
        }

        var hostedUrl = Hosted(descriptor);

        if (hostedUrl is not null)
        {
            // GET redirects with 301, which browsers may cache; the POST action below uses a
            // temporary redirect instead.
            return RedirectPermanent(hostedUrl);
        }

        var result = await host.BeginAsync(HttpContext, descriptor.Key, SubmitUrl(kind), cancellationToken);
        return Render(descriptor, result);
    }

    [HttpPost("{kind}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Submit(string kind, CancellationToken cancellationToken)
    {
        var descriptor = kinds.Find(kind);
        if (descriptor is null)
        {
            return NotFound();
        }

        var hostedUrl = Hosted(descriptor);

        if (hostedUrl is not null)
        {
            return Redirect(hostedUrl);
        }

        var result = await host.SubmitAsync(
            HttpContext,
            descriptor.Key,
            SubmitUrl(kind),
            WorkflowRunHost.ReadForm(Request),
            cancellationToken);

        return Render(descriptor, result);
    }

    /// <summary>
    /// Only non-blank URLs that Url.IsLocalUrl accepts are used, so a HostedUrl pointing at another
    /// host is ignored and the run proceeds here.
    /// </summary>
    private string? Hosted(WorkflowKindDescriptor descriptor) =>
        string.IsNullOrWhiteSpace(descriptor.HostedUrl)
            || !Url.IsLocalUrl(descriptor.HostedUrl)
                ? null
                : SiteLink.EnsureUnderSite(Request, descriptor.HostedUrl);

    /// <summary>
    /// The Submit URL is handed to the host on each step, so step forms post back to this
    /// controller's POST action.
    /// </summary>
    private string SubmitUrl(string kind) => Url.Action("Submit", new { kind })!;

    /// <summary>
    /// Results other than NotAvailable, Redirect and Step are treated as finished: a faulted finish
    /// renders FlowExpired, and otherwise FlowFinished.
    /// </summary>
    private IActionResult Render(WorkflowKindDescriptor descriptor, WorkflowHostResult result) => result.Action switch
    {
        WorkflowHostAction.NotAvailable => NotFound(),
        WorkflowHostAction.Redirect => Redirect(SiteLink.EnsureUnderSite(Request, result.RedirectUrl)),
        WorkflowHostAction.Step => View("Flow", result.Step),
        _ => View(result.Finished.IsFaulted ? "FlowExpired" : "FlowFinished", result.Finished)
    };
}
