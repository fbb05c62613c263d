using System.Globalization;
using System.Text;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// The string and value language inside a workflow's string properties. A template's
/// variable references travel between <c>{{</c> and <c>}}</c>; everything else in it is copied.
/// </summary>
/// <remarks>
/// Stateless because the compiled workflow it serves is shared across concurrent runs,
/// and deliberately small: <c>{{ name.Path }}</c> is one variable reference, nothing else.
/// There is no arithmetic and no script engine.
/// </remarks>
public static class WorkflowExpression
{
    /// <summary>
    /// Replaces every <c>{{ path }}</c> in <paramref name="template"/> with the display
    /// form of that variable. A placeholder naming nothing yields the empty string, and
    /// any text outside a placeholder — including a lone <c>{</c> — is copied unchanged.
    /// </summary>
    public static string Resolve(string? template, WorkflowVariables variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Fast path: text with no "{{" is returned as is, and a null template becomes the empty
        // string.
        if (string.IsNullOrEmpty(template) || !template.Contains("{{", StringComparison.Ordinal))
        {
            return template ?? string.Empty;
        }

        var result = new StringBuilder(template.Length);
        var index = 0;
        while (index < template.Length)
        {
            var start = template.IndexOf("{{", index, StringComparison.Ordinal);
            if (start < 0)
            {
                result.Append(template, index, template.Length - index);
                break;
            }

            // The search for "}}" starts past the opening pair. For "a {{ x }} b" start is 2 and
            // end is 7, so the path is "x" and scanning resumes at 9.
            var end = template.IndexOf("}}", start + 2, StringComparison.Ordinal);
            if (end < 0)
            {
                // An opening brace with no closing one is the author's literal text.
                result.Append(template, index, template.Length - index);
                break;
            }

            result.Append(template, index, start - index);
            var path = template[(start + 2)..end].Trim();
            // A missing variable yields the empty string here, unlike Value, which yields null.
            result.Append(variables.GetString(path) ?? string.Empty);
            index = end + 2;
        }

        return result.ToString();
    }

    /// <summary>
    /// Reads one expression as a value rather than as text: a value that is wholly a
    /// <c>{{ path }}</c> is that variable's display form (null when it names nothing),
    /// and anything else is the text it resolves to. <c>null</c> is an empty
    /// expression, which a comparison then sees as a missing value.
    /// </summary>
    public static string? Value(string? expression, WorkflowVariables variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Whitespace-only counts as empty, so it also reads as a missing value.
        if (string.IsNullOrWhiteSpace(expression))
        {
            return null;
        }

        var trimmed = expression.Trim();
        // This is one placeholder only if its first "}}" is also its last. "{{a}}-{{b}}" fails
        // that test and resolves as text.
        if (trimmed.StartsWith("{{", StringComparison.Ordinal) && trimmed.EndsWith("}}", StringComparison.Ordinal)
            && trimmed.IndexOf("}}", 2, StringComparison.Ordinal) == trimmed.Length - 2)
        {
            // Null for an unknown name, so Equals tells a missing variable apart from one holding
            // "".
            return variables.GetString(trimmed[2..^2].Trim());
        }

        return Resolve(trimmed, variables);
    }

    /// <summary>Evaluates a two-sided comparison, reading both sides as values.</summary>
    public static bool Evaluate(string? left, WorkflowComparison comparison, string? right, WorkflowVariables variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        var leftValue = Value(left, variables);
        var rightValue = Value(right, variables);
        // Equals and NotEquals ignore case, and null equals only null. Contains is false when
        // either side is missing. IsEmpty, IsTrue and their opposites read only the left side, and
        // an unknown comparison is false.
        return comparison switch
        {
            WorkflowComparison.Equals => string.Equals(leftValue, rightValue, StringComparison.OrdinalIgnoreCase),
            WorkflowComparison.NotEquals => !string.Equals(leftValue, rightValue, StringComparison.OrdinalIgnoreCase),
            WorkflowComparison.Contains => leftValue is not null && rightValue is not null && leftValue.Contains(rightValue, StringComparison.OrdinalIgnoreCase),
            WorkflowComparison.IsEmpty => string.IsNullOrWhiteSpace(leftValue),
            WorkflowComparison.IsNotEmpty => !string.IsNullOrWhiteSpace(leftValue),
            WorkflowComparison.IsTrue => IsTruthy(leftValue),
            WorkflowComparison.IsFalse => !IsTruthy(leftValue),
            WorkflowComparison.GreaterThan => Compare(leftValue, rightValue) > 0,
            WorkflowComparison.GreaterOrEqual => Compare(leftValue, rightValue) >= 0,
            WorkflowComparison.LessThan => Compare(leftValue, rightValue) < 0,
            WorkflowComparison.LessOrEqual => Compare(leftValue, rightValue) <= 0,
            _ => false,
        };
    }

    // Numeric when both sides read as numbers; ordinal otherwise — dates sort the way
    // they are written, and text order is all a workflow can honestly promise.
    private static int Compare(string? left, string? right)
    {
        // Ordinal order puts null before every string, so a missing value is less than anything,
        // and two missing values are equal.
        if (left is null || right is null)
        {
            return string.CompareOrdinal(left, right);
        }

        // Both sides must parse to be compared as numbers. "10" beats "9" here, but "10" sorts
        // below "9a" as text. NumberStyles.Any also accepts a thousands separator, so "1,000"
        // reads as 1000.
        if (double.TryParse(left, NumberStyles.Any, CultureInfo.InvariantCulture, out var leftNumber)
            && double.TryParse(right, NumberStyles.Any, CultureInfo.InvariantCulture, out var rightNumber))
        {
            return leftNumber.CompareTo(rightNumber);
        }

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null and any other word are false, so IsFalse holds for a missing value.
    /// </summary>
    private static bool IsTruthy(string? value) =>
        value?.Trim().ToLowerInvariant() is "true" or "on" or "yes" or "1";
}
