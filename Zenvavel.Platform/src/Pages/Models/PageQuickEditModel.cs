/*
 * Carries the fields that an inline edit of one page row can change, keyed by both the page id and
 * the translation id.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Platform.Features.Pages.Domain;

namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>Inline quick-edit payload for the content list table.</summary>
public sealed class PageQuickEditModel
{
    public Guid Id { get; set; }

    public Guid TranslationId { get; set; }

    [StringLength(400)]
    public string? Title { get; set; }

    [StringLength(400)]
    public string? Slug { get; set; }

    public Guid AuthorId { get; set; }

    public PageStatus Status { get; set; }

    /// <summary>
    /// The local schedule time arrives as text of up to 32 characters rather than as a date value.
    /// </summary>
    [StringLength(32)]
    public string? ScheduledAtLocal { get; set; }

    public PageVisibility Visibility { get; set; }

    public bool AllowComments { get; set; }

    /// <summary>
    /// Required, so a request with an empty row version fails validation.
    /// </summary>
    [Required]
    public string RowVersion { get; set; } = string.Empty;

    public string? ReturnUrl { get; set; }
}
