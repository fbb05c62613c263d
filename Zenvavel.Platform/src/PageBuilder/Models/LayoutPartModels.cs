/*
 * Defines a layout part list row and an edit form model that holds a required name of up to 200
 * characters, a part kind and a JSON document.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Platform.Features.PageBuilder.Models;

public sealed record LayoutPartListItem(Guid Id, string Name, SiteLayoutPartKind Kind, DateTimeOffset ModifiedOnUtc);

public sealed class LayoutPartEditModel
{
    public Guid Id { get; init; }

    [Required, StringLength(200), Display(Name = "نام")]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "نوع")]
    public SiteLayoutPartKind Kind { get; set; }

    /// <summary>
    /// Starts as an empty schema-version-1 document.
    /// </summary>
    [Display(Name = "سند (JSON)")]
    public string DocumentJson { get; set; } = "{\"schemaVersion\":1,\"nodes\":[]}";
}
