namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>The run journal as one workflow node sees it: every line is tagged with that node.</summary>
public interface IWorkflowJournal
{
    /// <summary>Writes a note.</summary>
    void Write(string message);

    /// <summary>Writes a line under <paramref name="code"/>.</summary>
    void Write(string code, string message);
}
