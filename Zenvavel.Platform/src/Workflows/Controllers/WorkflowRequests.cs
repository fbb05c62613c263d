/*
 * Request bodies for the workflow endpoints: graphs arrive as raw JSON, and save and publish carry
 * a row version.
 */
using System.Text.Json;

namespace Zenvavel.Platform.Features.Workflows.Controllers;

public sealed record SaveGraphRequest(JsonElement Graph, string RowVersion);

public sealed record ValidateGraphRequest(JsonElement Graph);

public sealed record PublishWorkflowRequest(string RowVersion);

public sealed record TestRunRequest(JsonElement? Input);
