/*
 * Defines a block list row and a block edit form model whose Name is required and capped by data
 * annotations.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.PageBuilder.Models;

public sealed record BlockListItem(Guid Id, string Name, DateTimeOffset ModifiedOnUtc);

public sealed class BlockEditModel
{
    public Guid Id { get; init; }

    [Required, StringLength(200), Display(Name = "نام بلوک")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// New models start as a schema-version-1 document with no nodes.
    /// </summary>
    [Display(Name = "سند بلوک (JSON)")]
    public string DocumentJson { get; set; } = "{\"schemaVersion\":1,\"nodes\":[]}";
}
