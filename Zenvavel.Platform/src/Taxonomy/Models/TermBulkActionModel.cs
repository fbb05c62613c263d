using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Taxonomy.Models;

/// <summary>
/// A bulk action posted from the taxonomy index for a set of terms. The
/// concrete action is carried in <see cref="Action"/>.
/// </summary>
public sealed class TermBulkActionModel
{
    /// <summary>
    /// Free text limited to 32 characters; the receiving action decides which values are valid.
    /// </summary>
    [Required]
    [StringLength(32)]
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// May be empty if no term was ticked.
    /// </summary>
    public List<Guid> Ids { get; set; } = new();

    public string? ReturnUrl { get; set; }
}
