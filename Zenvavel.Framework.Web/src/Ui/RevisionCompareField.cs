namespace Zenvavel.Framework.Web.Ui;

/// <summary>
/// Presents one field of a revision comparison with its values before and after the change.
/// </summary>
public sealed record RevisionCompareField(
    string Label,
    string Before,
    string After,
    bool Changed,
    bool Monospace = false);
