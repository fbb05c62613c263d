namespace Zenvavel.Framework.Infrastructure.Workflows;

/// <summary>
/// An operator a workflow condition applies between the resolved path value and the
/// condition's value.
/// </summary>
public enum WorkflowComparison
{
    /// <summary>
    /// Values are implicit, so inserting a member shifts every later one.
    /// </summary>
    Equals,
    NotEquals,
    Contains,
    IsEmpty,
    IsNotEmpty,
    IsTrue,
    IsFalse,
    GreaterThan,
    GreaterOrEqual,
    LessThan,
    LessOrEqual
}
