namespace Zenvavel.Framework.Core.Workflows;

/// <summary>One line of a run's journal.</summary>
public sealed record WorkflowJournalEntry(
    string NodeId,
    string Code,
    string Message,
    DateTimeOffset OccurredOnUtc,
    int? ElapsedMilliseconds);
