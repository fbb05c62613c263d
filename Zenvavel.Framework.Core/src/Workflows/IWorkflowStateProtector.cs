namespace Zenvavel.Framework.Core.Workflows;

/// <summary>Protects a run's sensitive variables at rest.</summary>
public interface IWorkflowStateProtector
{
    string Protect(string variablesJson, IReadOnlyCollection<string> sensitiveNames);

    string Unprotect(string variablesJson);
}
