using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// Parses the <c>Key=Value</c> lines an activity's node settings are written as, resolving
/// <c>{model.x}</c>, <c>{query.x}</c> and <c>{var.name}</c> placeholders against the run's
/// variables. Shared by every activity that sends an HTTP request, so each one does not
/// re-implement the same syntax.
/// </summary>
public static class WorkflowActivityParameters
{
    public static Dictionary<string, string> Parse(string? text, WorkflowVariables variables)
    {
        ArgumentNullException.ThrowIfNull(variables);

        // Keys ignore case, so a later "URL=" line overwrites an earlier "Url=".
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text))
        {
            return parameters;
        }

        // TrimEntries also strips the '\r' left by CRLF line endings; blank lines are dropped.
        foreach (var rawLine in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = rawLine.IndexOf('=', StringComparison.Ordinal);
            // Lines with no '=' are skipped. Only the first '=' splits the line, so "a=b=c" gives
            // key "a" and value "b=c".
            if (separator <= 0)
            {
                continue;
            }

            var name = rawLine[..separator].Trim();
            if (name.Length == 0)
            {
                continue;
            }

            parameters[name] = WorkflowExpression.Resolve(rawLine[(separator + 1)..].Trim(), variables);
        }

        return parameters;
    }
}
