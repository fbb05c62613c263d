/*
 * Carries one bulk action request from the page list: an action name of up to 32 characters, the
 * selected page ids, and an optional return address.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>Bulk action payload for the content list.</summary>
public sealed class PageBulkActionModel
{
    [Required]
    [StringLength(32)]
    public string Action { get; set; } = string.Empty;

    public List<Guid> Ids { get; set; } = new();

    public string? ReturnUrl { get; set; }
}
