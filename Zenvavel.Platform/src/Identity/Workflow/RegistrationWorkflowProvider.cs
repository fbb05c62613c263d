/*
 * Registers the self-registration workflow kind with its key, slug, hosted page, outcomes,
 * supplied returnUrl variable and a default-graph factory. The default graph has seven nodes in
 * one row. Node turns each node's settings object into JSON using the workflow graph options.
 */
using System.Text.Json;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Identity.Workflow;

/// <summary>
/// The self-registration workflow kind, hosted by the account register page. A new definition starts as the
/// classic flow: the sign-up form, account creation, then sign-in or the wait for confirmation.
/// </summary>
internal sealed class RegistrationWorkflowProvider : IWorkflowKindProvider
{
    /// <summary>
    /// This is the descriptor's Key, so definitions of this kind are matched by this string.
    /// </summary>
    public const string Kind = "identity.registration";

    public IEnumerable<WorkflowKindDescriptor> GetKinds()
    {
        // DefaultGraph is passed as a method, so each call builds a separate graph and no two
        // definitions share node objects.
        yield return new WorkflowKindDescriptor
        {
            Key = Kind,
            Slug = "register",
            DisplayName = "ثبت‌نام",
            Description = "فرایند ثبت‌نام کاربران تازه در صفحهٔ ثبت‌نام.",
            Icon = "ri-user-add-line",
            HostedUrl = "/admin/account/register",
            DefaultGraph = DefaultGraph,
            // The account page reads these outcomes: "pending" opens the confirmation page.
            Outcomes =
            [
                new WorkflowOutcomeDescriptor("registered", "ثبت‌نام انجام شد"),
                new WorkflowOutcomeDescriptor("pending", "در انتظار تأیید"),
                new WorkflowOutcomeDescriptor("failed", "ثبت‌نام انجام نشد"),
            ],
            Provides = [new WorkflowVariableDeclaration { Name = "returnUrl", DisplayName = "مقصد پس از ثبت‌نام" }],
        };
    }

    /// <summary>
    /// Path of the default graph: start goes to form, and form's out port goes to register.
    /// Register's created port goes to sign-in, pending to the pending end and failed to the failed
    /// end. Sign-in's out port goes to registered and its failed port to failed. Each end node's
    /// outcome setting matches an entry in Outcomes. The three end nodes share column 4 and Y 0, so
    /// they are drawn on top of each other.
    /// </summary>
    private static WorkflowGraph DefaultGraph() => new()
    {
        StartNodeId = "start",
        Nodes =
        [
            Node("start", "core.start", 0, null),
            Node("form", "form.render", 1, new { formId = SignUpFormProvider.FormId }),
            Node("register", "identity.register", 2, new RegisterSettings()),
            Node("sign-in", "identity.sign-in", 3, new SignInSettings()),
            Node("registered", "core.end", 4, new { outcome = "registered" }),
            Node("pending", "core.end", 4, new { outcome = "pending" }),
            Node("failed", "core.end", 4, new { outcome = "failed" }),
        ],
        Edges =
        [
            new WorkflowEdge { From = "start", To = "form" },
            new WorkflowEdge { From = "form", Port = "out", To = "register" },
            new WorkflowEdge { From = "register", Port = RegisterActivity.CreatedPort, To = "sign-in" },
            new WorkflowEdge { From = "register", Port = RegisterActivity.PendingPort, To = "pending" },
            new WorkflowEdge { From = "register", Port = RegisterActivity.FailedPort, To = "failed" },
            new WorkflowEdge { From = "sign-in", Port = "out", To = "registered" },
            new WorkflowEdge { From = "sign-in", Port = SignInActivity.FailedPort, To = "failed" },
        ],
    };

    /// <summary>
    /// Null settings stay null rather than becoming a JSON null. Serializing by runtime type keeps
    /// the members of anonymous objects: new { outcome = "pending" } keeps its outcome member,
    /// named as WorkflowGraphJson.Options dictates. X is column times 240, so column 2 gives 480.
    /// </summary>
    private static WorkflowNode Node(string id, string activity, int column, object? settings) => new()
    {
        Id = id,
        Activity = activity,
        Settings = settings is null ? null : JsonSerializer.SerializeToElement(settings, settings.GetType(), WorkflowGraphJson.Options),
        X = column * 240,
        Y = 0,
    };
}
