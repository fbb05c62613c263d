/*
 * Routes a run down one of several ports. ConditionActivity passes the left value, comparison and
 * right value, with the run's variables, to WorkflowExpression.Evaluate and branches on the
 * result. SwitchSettings parses its multi-line Cases text into cases and lists one port per case
 * plus a default port. SwitchActivity resolves its input at run time, parses the same text again
 * and continues on the port of the first matching case, so the ports the designer sees and the
 * port taken at run time come from one computation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Activities;

/// <summary>تنظیم مقایسۀ دو مقدار؛ <c>{{form.x}}</c> به مقدار ورودی اجرا ترجمه می‌شود.</summary>
public sealed class ConditionSettings
{
    [Display(Name = "مقدار")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 10, Help = "برای خواندن از اجرا: {{form.mobile}}")]
    [StringLength(512)]
    public string Left { get; set; } = string.Empty;

    [Display(Name = "شرط")]
    [WorkflowField(WorkflowFieldKind.Enum, Order = 20, Options =
        "Equals:برابر است با|NotEquals:برابر نیست با|Contains:شامل است|IsEmpty:خالی است|IsNotEmpty:خالی نیست|IsTrue:درست است|IsFalse:نادرست است|GreaterThan:بزرگ‌تر از|GreaterOrEqual:بزرگ‌تر یا مساوی|LessThan:کوچک‌تر از|LessOrEqual:کوچک‌تر یا مساوی")]
    public WorkflowComparison Comparison { get; set; } = WorkflowComparison.Equals;

    [Display(Name = "مقدار مقایسه")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 30)]
    [StringLength(512)]
    public string? Right { get; set; }
}

/// <summary>گره تصمیم با دو مسیر <c>true</c> و <c>false</c>.</summary>
public sealed class ConditionActivity : WorkflowActivity<ConditionSettings>
{
    protected override ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        ConditionSettings settings,
        CancellationToken cancellationToken)
        => ValueTask.FromResult(WorkflowStepResult.Branch(WorkflowExpression.Evaluate(
            settings.Left,
            settings.Comparison,
            settings.Right,
            context.Variables)));
}

/// <summary>تنظیم انشعاب چندگانه بر اساس تطبیق متن با مسیرهای تعریف‌شده.</summary>
public sealed class SwitchSettings : IWorkflowPortSource
{
    /// <summary>
    /// Port taken when no case matches; GetPorts lists it after every parsed case.
    /// </summary>
    public const string DefaultPort = "default";

    [Display(Name = "مقدار ورودی")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 10, Help = "مقدار ثابت یا متغیری مانند {{form.plan}}")]
    [StringLength(512)]
    public string Value { get; set; } = string.Empty;

    [Display(Name = "مسیرها")]
    [WorkflowField(WorkflowFieldKind.Multiline, Order = 20, Rows = 5,
        Help = "هر سطر «مقدار|عنوان مسیر»؛ حداکثر ۲۰ مسیر. نمونه: premium|کاربر ویژه")]
    [StringLength(2000)]
    public string Cases { get; set; } = "yes|بله\nno|خیر";

    [Display(Name = "نادیده‌گرفتن بزرگی و کوچکی حروف")]
    [WorkflowField(WorkflowFieldKind.Boolean, Order = 30)]
    public bool IgnoreCase { get; set; } = true;

    /// <inheritdoc />
    public IReadOnlyList<WorkflowPort> GetPorts()
    {
        var ports = new List<WorkflowPort>();
        ports.AddRange(ParseCases(Cases).Select(item => new WorkflowPort(item.Port, item.Label)));
        ports.Add(new WorkflowPort(DefaultPort, "سایر موارد", "وقتی مقدار با هیچ مسیر تعریف‌شده‌ای برابر نیست."));
        return ports;
    }

    internal static IReadOnlyList<SwitchCase> ParseCases(string? text)
    {
        var result = new List<SwitchCase>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // TrimEntries also strips a trailing '\r' from Windows line endings, and blank lines are
        // dropped.
        foreach (var line in (text ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first bar separates: in "a|b|c" the value is "a" and the label is "b|c". A
            // line with no bar uses the whole line as both value and label.
            var separator = line.IndexOf('|', StringComparison.Ordinal);
            var value = (separator < 0 ? line : line[..separator]).Trim();
            var label = (separator < 0 ? line : line[(separator + 1)..]).Trim();
            // Duplicates are compared ignoring case, so of "Yes" and "yes" only the first line is
            // kept. A line with an empty value, such as "|label", is skipped. Neither kind of
            // skipped line counts toward the 20-case cap.
            if (value.Length == 0 || !seen.Add(value))
                continue;
            result.Add(new SwitchCase(value, label.Length == 0 ? value : label, PortFor(value)));
            if (result.Count == 20)
                break;
        }

        return result;
    }

    private static string PortFor(string value)
    {
        // The port name is "case-" plus the first 12 lowercase hex digits of the SHA-256 of the
        // upper-cased value. Reordering lines or editing labels therefore keeps existing
        // connections, and case variants share one port.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value.ToUpperInvariant()));
        return "case-" + Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    internal sealed record SwitchCase(string Value, string Label, string Port);
}

/// <summary>انشعاب چندگانه پویا؛ مقدار ترجمه و با مسیرهای تعریف‌شده مقایسه می‌شود.</summary>
public sealed class SwitchActivity : WorkflowActivity<SwitchSettings>
{
    protected override ValueTask<WorkflowStepResult> ExecuteAsync(
        WorkflowActivityContext context,
        SwitchSettings settings,
        CancellationToken cancellationToken)
    {
        // A null resolved value can't equal any case value, because parsed values are never null
        // or empty, so it falls through to the default port.
        var value = WorkflowExpression.Value(settings.Value, context.Variables)?.Trim();
        var comparison = settings.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // With IgnoreCase off the match is exact. Parsing has already dropped case-variant
        // duplicates, so only the first spelling listed can ever match.
        var matched = SwitchSettings.ParseCases(settings.Cases)
            .FirstOrDefault(item => string.Equals(item.Value, value, comparison));
        return ValueTask.FromResult(WorkflowStepResult.Continue(matched?.Port ?? SwitchSettings.DefaultPort));
    }
}
