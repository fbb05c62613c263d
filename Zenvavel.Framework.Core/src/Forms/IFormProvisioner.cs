namespace Zenvavel.Framework.Core.Forms;

/// <summary>Creates built-in forms once; an existing form with the id is never overwritten.</summary>
public interface IFormProvisioner
{
    /// <summary>True when the form exists and is enabled.</summary>
    Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Creates the form unless a row with the id exists; true when it was created.</summary>
    Task<bool> EnsureAsync(
        Guid id,
        string name,
        IReadOnlyList<FormFieldSpec> fields,
        string? submitLabel = null,
        CancellationToken cancellationToken = default);
}
