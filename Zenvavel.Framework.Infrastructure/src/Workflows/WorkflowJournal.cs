using System.Text.Json.Nodes;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// The record of one run: one line per executed node, appended in order, each stamped
/// with a UTC moment and — for executed nodes — the elapsed time.
/// </summary>
/// <remarks>
/// The clock comes through the port; elapsed time is supplied by the caller.
/// </remarks>
internal sealed class WorkflowJournal
{
    private readonly bool _enabled;
    private readonly IClock _clock;
    private readonly List<WorkflowJournalEntry> _entries;

    public WorkflowJournal(bool enabled, IClock clock)
    {
        _enabled = enabled;
        _clock = clock;
        _entries = [];
    }

    /// <summary>The entries, in the order their nodes ran.</summary>
    public IReadOnlyList<WorkflowJournalEntry> Entries => _entries;

    /// <summary>Whether any entry has been written.</summary>
    public bool HasEntries => _entries.Count > 0;

    /// <summary>A JSON view of the journal, set by whoever builds it; null until then.</summary>
    public JsonObject? View { get; set; }

    /// <summary>A writer bound to <paramref name="nodeId"/>, handed to that node's activity.</summary>
    public IWorkflowJournal For(string nodeId) => new NodeWriter(this, nodeId);

    /// <summary>
    /// Appends one entry for a node. A disabled journal drops the write.
    /// </summary>
    public void Write(string nodeId, string code, string message)
    {
        // A disabled journal stays empty, so HasEntries stays false for the whole run.
        if (!_enabled)
        {
            return;
        }

        // Elapsed is null here, which separates author notes from the step entries WriteStep adds.
        _entries.Add(new WorkflowJournalEntry(nodeId, code, message, _clock.UtcNow, null));
    }

    /// <summary>
    /// Records one executed node from what the engine already holds: its title, what its
    /// activity reported, and how long it took.
    /// </summary>
    public void WriteStep(CompiledWorkflowNode node, WorkflowStepResult result, TimeSpan elapsed)
    {
        if (!_enabled)
        {
            return;
        }

        // Any action not listed falls to the error arm, which needs result.Error to be set, or the
        // dereference throws.
        var message = result.Action switch
        {
            WorkflowStepAction.Continue => $"«{node.Title}» اجرا شد و از خروجی «{result.Port}» ادامه یافت.",
            WorkflowStepAction.Defer => $"«{node.Title}» اجرا را متوقف کرد و منتظر «{result.Outcome}» است.",
            WorkflowStepAction.Complete => $"«{node.Title}» اجرا را با نتیجهٔ «{result.Outcome ?? "پایان"}» تمام کرد.",
            WorkflowStepAction.Jump => $"«{node.Title}» به گرهٔ «{result.TargetNodeId}» پرش کرد.",
            _ => $"«{node.Title}» با خطا مواجه شد: {result.Error!.Message}",
        };
        // The code is the action name in lower case, e.g. "continue". The cast truncates elapsed,
        // so 12.9 ms is stored as 12.
        _entries.Add(new WorkflowJournalEntry(node.Id, result.Action.ToString().ToLowerInvariant(), message, _clock.UtcNow, (int)elapsed.TotalMilliseconds));
    }

    /// <summary>
    /// The writer handed to one node. Every entry it appends is tagged with that node's
    /// id, so an author's line is already where it happened once it reaches a result.
    /// </summary>
    private sealed class NodeWriter(WorkflowJournal journal, string nodeId) : IWorkflowJournal
    {
        /// <summary>
        /// The one-argument overload tags the line with the code "note".
        /// </summary>
        public void Write(string message) => journal.Write(nodeId, "note", message);

        public void Write(string code, string message) => journal.Write(nodeId, code, message);
    }
}
